<%@ Page Title="Guides" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Guides.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Guides" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Guides</h2>
<table id="list"></table>
<script>
var page={canEditDelete:<%= canEditDelete ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>
,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>,predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>
,defaultGuideLayoutSet:<%= defaultGuideLayoutSet ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>};
apiList('<%= urlPrefix %>/Guides','list');
</script>
</asp:Content>
