<%@ Page Title="Manage" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Manage</h2>
<div runat="server" id="UsersPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Users">Users</a></div>
<div runat="server" id="DashboardPanel"><a href="<%= urlPrefix %>/ARWebServer/Dashboard/">Dashboard</a></div>
<div runat="server" id="UploadHistoryPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/UploadHistory">Upload History</a></div>
<div runat="server" id="ReportHistoryPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/ReportProcessingHistory">Report Processing History</a></div>
<div runat="server" id="EventLogPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/EventLog">Event Log</a></div>
<div runat="server" id="IssuePanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Issues">Issues</a></div>
<div runat="server" id="FileProcessingPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Processing/">File Processing</a></div>
<div runat="server" id="DatabasePanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Database">Database</a></div>
<div runat="server" id="MaterialDefinitionsPanel"><a href="<%= urlPrefix %>/WebApplication1/ARWebServer/Manage/MaterialDefinitions">Material Definitions</a></div>
<div runat="server" id="AdvProcPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/AdvProcSettingFiles">Advanced Process Settings</a></div>
<div runat="server" id="SettingsPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Settings/">Settings</a></div>
<div runat="server" id="ChecklistTemplatePanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/ChecklistTemplates">Checklist Templates</a></div>
<div runat="server" id="ChecklistInstancesPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/ChecklistInstances">Checklist Instances</a></div>
<div runat="server" id="TeamcenterServersPanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/TeamcenterServers">Teamcenter Servers</a></div>
<div runat="server" id="AzurePanel"><a href="<%= urlPrefix %>/ARWebServer/Manage/Azure/">Azure</a></div>
<div runat="server" id="MigrateSqliteDiv"><a href="<%= urlPrefix %>/ARWebServer/Manage/MigrateSqliteDatabase">Migrate SQLite Database</a></div>
<div runat="server" id="ManageTagsDiv"><a href="<%= urlPrefix %>/ARWebServer/Manage/Tags">Tags</a></div>
<p>Build date: <asp:Label runat="server" ID="BuildDateLabel" /></p>
</asp:Content>
