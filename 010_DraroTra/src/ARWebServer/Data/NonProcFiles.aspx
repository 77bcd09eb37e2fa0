<%@ Page Title="Non Processed Files" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="NonProcFiles.aspx.cs" Inherits="DraroTra.ARWebServer.Data.NonProcFiles" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Non Processed Files</h2>
<% if (canUpload) { %><a href="<%= urlPrefix %>/ARWebServer/Data/UploadNonProc">Upload</a><% } %>
<select id="nonProcTypeOptionsHtmlMarkup"><%= nonProcTypeOptionsHtmlMarkup %></select>
<table id="list"></table>
<script>
var page={jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>
};
apiList('<%= urlPrefix %>/NonProc','list');
</script>
</asp:Content>
