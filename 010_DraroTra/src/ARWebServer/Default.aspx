<%@ Page Title="Home" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Home</h2>
<div runat="server" id="dataPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/">Data</a></div>
<div runat="server" id="sessionPanel"><a href="<%= urlPrefix %>/ARWebServer/Sessions/">Sessions</a></div>
<div runat="server" id="licensingPanel"><a href="<%= urlPrefix %>/ARWebServer/Licensing/">Licensing</a></div>
<div runat="server" id="managePanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/">Manage</a></div>
</asp:Content>
