<%@ Page Title="Models" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Models.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Models" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Models</h2>
<% if (canUpload) { %><a href="<%= urlPrefix %>/ARWebServer/Data/Upload">Upload</a><% } %>
<select id="sendToExternalServerUrlOptionsMarkup"><%= sendToExternalServerUrlOptionsMarkup %></select>
<table id="list"></table>
<script>
var page={predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>,predefinedTagsJson:<%= predefinedTagsJson ?? "null" %>,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>
,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>,canVisualize:<%= canVisualize ? "true" : "false" %>,canUpload:<%= canUpload ? "true" : "false" %>
,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>,canChangeFolder:<%= canChangeFolder ? "true" : "false" %>,canMakeExp:<%= canMakeExp ? "true" : "false" %>
,showViewMetadata:<%= showViewMetadata ? "true" : "false" %>,canSendModelsToExternalServer:<%= canSendModelsToExternalServer ? "true" : "false" %>,canCreateCommandFiles:<%= canCreateCommandFiles ? "true" : "false" %>,showDeepLinkUrls:<%= showDeepLinkUrls ? "true" : "false" %>
,showWebViewer:<%= showWebViewer ? "true" : "false" %>,isLibUploader:"<%= HttpUtility.JavaScriptStringEncode(isLibUploader) %>",enableTags:<%= enableTags ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>
,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canEditProperties:<%= canEditProperties ? "true" : "false" %>};
apiList('<%= urlPrefix %>/Models','list');
</script>
</asp:Content>
