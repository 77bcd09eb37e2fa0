<%@ Page Title="About" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="About.aspx.cs" Inherits="DraroTra.About" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>About</h2>
<p>Build <%: BuildVersion %>, <%: BuildDate %></p>
</asp:Content>
