<%@ Page Title="Azure Remote Rendering Input Storage" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="InputStorage.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.InputStorage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure Remote Rendering Input Storage</h2>
<% if (!canUseStorage) { %><p><%: cantUseStorageError %></p><% } %>
<table id="list"></table>
<script>
var page={canUseArr:<%= canUseArr ? "true" : "false" %>,cantUseArrError:"<%= HttpUtility.JavaScriptStringEncode(cantUseArrError) %>",canUseStorage:<%= canUseStorage ? "true" : "false" %>,cantUseStorageError:"<%= HttpUtility.JavaScriptStringEncode(cantUseStorageError) %>"
,canCreateSasUrls:<%= canCreateSasUrls ? "true" : "false" %>,canUploadBlob:<%= canUploadBlob ? "true" : "false" %>,canDeleteBlob:<%= canDeleteBlob ? "true" : "false" %>,storageAccountName:"<%= HttpUtility.JavaScriptStringEncode(storageAccountName) %>"
,inputContainerName:"<%= HttpUtility.JavaScriptStringEncode(inputContainerName) %>"};
apiList('<%= urlPrefix %>/AzureRemoteRendering/Input','list');
</script>
</asp:Content>
