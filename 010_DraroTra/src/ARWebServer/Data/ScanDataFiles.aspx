<%@ Page Title="Scan Data Files" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ScanDataFiles.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ScanDataFiles" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Scan Data Files</h2>
<% if (canUpload) { %><a href="<%= urlPrefix %>/ARWebServer/Data/UploadScanData">Upload</a><% } %>
<table id="list"></table>
<script>
var page={jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>
};
apiList('<%= urlPrefix %>/ScanData','list');
</script>
</asp:Content>
