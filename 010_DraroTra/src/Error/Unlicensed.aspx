<%@ Page Title="Unlicensed" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Unlicensed.aspx.cs" Inherits="DraroTra.Error.Unlicensed" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Unlicensed</h2>
<p><%: LicErrorText %></p>
<table>
<tr><th>Licence feature</th><td><%: serverFlexLmFeature %></td></tr>
<tr><th>Licence file setting</th><td><%: LicFile %></td></tr>
<tr><th>THEOREM_LICENSE_FILE</th><td><%: lf_envvar %></td></tr>
<tr><th>Registry</th><td><%: lf_regkey %></td></tr>
<tr><th>Host name</th><td><%: hostName %></td></tr>
<tr><th>Host id</th><td><%: hostId %></td></tr>
<tr><th>Flex id</th><td><%: flexId %></td></tr>
<tr><th>User</th><td><%: username %></td></tr>
<tr><th>OS</th><td><%: osVersion %></td></tr>
<tr><th>IP addresses</th><td><ul><%= ipAddressesLiMarkup %></ul></td></tr>
<tr><th>Ethernet ids</th><td><ul><%= ethernetIdLiMarkup %></ul></td></tr>
</table>
</asp:Content>
