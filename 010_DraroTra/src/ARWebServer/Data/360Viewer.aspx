<%@ Page Title="360 Viewer" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="360Viewer.aspx.cs" Inherits="DraroTra.ARWebServer.Data._360Viewer" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>360 Viewer</h2>
<table id="list"></table>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>
,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>
,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>};
apiList('<%= urlPrefix %>/360Viewer','list');
</script>
</asp:Content>
