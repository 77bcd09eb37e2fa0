<%@ Page Title="Project Guides" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ProjectGuides.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ProjectGuides" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Project Guides</h2>
<p>Project: <select id="projectSelect" onchange="location.search='?ProjectId='+encodeURIComponent(this.value)"><%= projectSelectOptionsMarkup %></select> <%: projectName %></p>
<table id="list"></table>
<script>
var page={canEditDelete:<%= canEditDelete ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>,predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>
,defaultGuideLayoutSet:<%= defaultGuideLayoutSet ? "true" : "false" %>,projectId:"<%= HttpUtility.JavaScriptStringEncode(projectId) %>",jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>
,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>};
if(page.projectId){document.getElementById('projectSelect').value=page.projectId;apiList('<%= urlPrefix %>/Projects/'+encodeURIComponent(page.projectId)+'/tree','list');}
</script>
</asp:Content>
