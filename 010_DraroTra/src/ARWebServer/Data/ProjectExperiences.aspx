<%@ Page Title="Project Experiences" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ProjectExperiences.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ProjectExperiences" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Project Experiences</h2>
<p>Project: <select id="projectSelect" onchange="location.search='?ProjectId='+encodeURIComponent(this.value)"><%= projectSelectOptionsMarkup %></select> <%: projectName %></p>
<select id="ExperienceTypeChoicesHtml"><%= ExperienceTypeChoicesHtml %></select>
<table id="list"></table>
<script>
var page={canEditDelete:<%= canEditDelete ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>,predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>
,projectId:"<%= HttpUtility.JavaScriptStringEncode(projectId) %>"};
if(page.projectId){document.getElementById('projectSelect').value=page.projectId;apiList('<%= urlPrefix %>/Projects/'+encodeURIComponent(page.projectId)+'/tree','list');}
</script>
</asp:Content>
