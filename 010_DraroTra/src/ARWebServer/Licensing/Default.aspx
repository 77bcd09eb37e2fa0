<%@ Page Title="Licensing" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Licensing.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Licensing</h2>
<a href="<%= urlPrefix %>/ARWebServer/Licensing/CheckedOut">Checked Out</a>
<% if (deviceBasedLicensing) { %><a href="<%= urlPrefix %>/ARWebServer/Licensing/Machines">Machines</a><% } %>
<% if (userBasedLicensing) { %><a href="<%= urlPrefix %>/ARWebServer/Licensing/UserLicenseFeatureLimits">User License Feature Limits</a><% } %>
<a href="<%= urlPrefix %>/Licenses">Licenses</a>
<a href="<%= urlPrefix %>/LicensableFeatures">Licensable Features</a>
<a href="<%= urlPrefix %>/MachinesWithoutLicense">Machines Without License</a>
<a href="<%= urlPrefix %>/ResolvedLicenceRequests">Resolved License Requests</a>
<a href="<%= urlPrefix %>/Customers">Customers</a>
</asp:Content>
