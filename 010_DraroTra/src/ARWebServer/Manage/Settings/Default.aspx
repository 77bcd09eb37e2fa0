<%@ Page Title="Settings" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Settings.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Settings</h2>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Miscellaneous">Miscellaneous</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Settings/EditEmailTemplates">E-mail Templates</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Settings/ExternalServerProcessing">External Server Processing</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/ClientApplicationPreferences">Client Application Preferences</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/RendererRecommendations">Default Renderer Recommendations</a>
<a href="<%= urlPrefix %>/ExperienceServer/ARWebServer/Manage/DataRetention">Data Retention</a>
<p>Build date: <asp:Label runat="server" ID="BuildDateLabel" /></p>
</asp:Content>
