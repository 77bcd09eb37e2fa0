<%@ Page Title="Azure" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure</h2>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/RemoteRendering">Remote Rendering</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/RemoteRenderingConversions">Conversions</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/RemoteRenderingConversionLogs">Conversion Logs</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/InputStorage">Input Storage</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/OutputStorage">Output Storage</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/ModelSasUrls">Model SAS URLs</a>
</asp:Content>
