<%@ Page Title="Project Non Processed Files" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ProjectNonProc.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ProjectNonProc" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Project Non Processed Files</h2>
<p>Project: <select id="projectSelect" onchange="location.search='?ProjectId='+encodeURIComponent(this.value)"><%= projectSelectOptionsMarkup %></select> <%: projectName %></p>
<select id="nonProcTypeOptionsHtmlMarkup"><%= nonProcTypeOptionsHtmlMarkup %></select>
<table id="list"></table>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>,projectId:"<%= HttpUtility.JavaScriptStringEncode(projectId) %>"
,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>};
if(page.projectId){document.getElementById('projectSelect').value=page.projectId;apiList('<%= urlPrefix %>/Projects/'+encodeURIComponent(page.projectId)+'/tree','list');}
</script>
</asp:Content>
