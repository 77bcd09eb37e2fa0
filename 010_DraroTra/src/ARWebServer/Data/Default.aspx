<%@ Page Title="Data" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Data</h2>
<div runat="server" id="uploadPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Upload">Upload</a></div>
<div runat="server" id="modelsPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Models">Models</a></div>
<div runat="server" id="experiencesPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Experiences">Experiences</a></div>
<div runat="server" id="guidesPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Guides">Guides</a></div>
<div runat="server" id="externalScenesPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Scenes">Scenes</a></div>
<div runat="server" id="projectsPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Projects">Projects</a></div>
<div runat="server" id="subfoldersPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Subfolders">Subfolders</a></div>
<div runat="server" id="teamcenterPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/Teamcenter">Teamcenter</a></div>
<div runat="server" id="uploadHistoryDataPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/UserUploadHistory">Upload History</a></div>
<div runat="server" id="experienceDataPanel"><a href="<%= urlPrefix %>/WebApplication1/ARWebServer/Data/ExperienceData">Experience Data</a></div>
<div runat="server" id="_360ViewerPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/360Viewer">360 Viewer</a></div>
<div runat="server" id="fileReprocessingPanel"><a href="<%= urlPrefix %>/ARWebServer/Data/FileReprocessingSchedules">File Reprocessing Schedules</a></div>
</asp:Content>
