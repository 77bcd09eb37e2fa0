<%@ Page Title="Project Scan Data" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ProjectScanData.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ProjectScanData" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Project Scan Data</h2>
<p>Project: <select id="projectSelect" onchange="location.search='?ProjectId='+encodeURIComponent(this.value)"><%= projectSelectOptionsMarkup %></select> <%: projectName %></p>
<table id="list"></table>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>,projectId:"<%= HttpUtility.JavaScriptStringEncode(projectId) %>"
,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>
,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>};
if(page.projectId){document.getElementById('projectSelect').value=page.projectId;apiList('<%= urlPrefix %>/Projects/'+encodeURIComponent(page.projectId)+'/tree','list');}
</script>
</asp:Content>
