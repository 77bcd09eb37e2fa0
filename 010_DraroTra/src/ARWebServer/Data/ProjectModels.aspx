<%@ Page Title="Project Models" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ProjectModels.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ProjectModels" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Project Models</h2>
<p>Project: <select id="projectSelect" onchange="location.search='?ProjectId='+encodeURIComponent(this.value)"><%= projectSelectOptionsMarkup %></select> <%: projectName %></p>
<select id="sendToExternalServerUrlOptionsMarkup"><%= sendToExternalServerUrlOptionsMarkup %></select>
<div id="additionalOutputsCheckboxMarkup"><%= additionalOutputsCheckboxMarkup %></div>
<div id="prevAdditionalOutputsCheckboxMarkup"><%= prevAdditionalOutputsCheckboxMarkup %></div>
<script>if(window.jQuery){<%= additionalOutputsCheckboxMarkupScript %>}</script>
<table id="list"></table>
<script>
var page={canVisualize:<%= canVisualize ? "true" : "false" %>,canUpload:<%= canUpload ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>
,canChangeFolder:<%= canChangeFolder ? "true" : "false" %>,canMakeExp:<%= canMakeExp ? "true" : "false" %>,showViewMetadata:<%= showViewMetadata ? "true" : "false" %>,canSendModelsToExternalServer:<%= canSendModelsToExternalServer ? "true" : "false" %>
,canCreateCommandFiles:<%= canCreateCommandFiles ? "true" : "false" %>,showDeepLinkUrls:<%= showDeepLinkUrls ? "true" : "false" %>,showWebViewer:<%= showWebViewer ? "true" : "false" %>,predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>
,canEditMany:<%= canEditMany ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,projectId:"<%= HttpUtility.JavaScriptStringEncode(projectId) %>",subFolderId:"<%= HttpUtility.JavaScriptStringEncode(subFolderId) %>"
,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,predefinedTagsJson:<%= predefinedTagsJson ?? "null" %>,DefaultProcId:"<%= HttpUtility.JavaScriptStringEncode(DefaultProcId) %>",DefaultProcName:"<%= HttpUtility.JavaScriptStringEncode(DefaultProcName) %>",enableTags:<%= enableTags ? "true" : "false" %>
,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>};
if(page.projectId){document.getElementById('projectSelect').value=page.projectId;apiList('<%= urlPrefix %>/Projects/'+encodeURIComponent(page.projectId)+'/models','list');}
</script>
</asp:Content>
