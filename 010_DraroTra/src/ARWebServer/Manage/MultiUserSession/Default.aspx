<%@ Page Title="Multi User Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.MultiUserSession.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Multi User Sessions</h2>
<a href="<%= urlPrefix %>/ARWebServer/Manage/DefaultMultiUserSessionSettings">Default Settings</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/MultiUserSessionLogs">Logs</a>
</asp:Content>
