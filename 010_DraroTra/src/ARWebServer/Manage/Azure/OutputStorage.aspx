<%@ Page Title="Azure Remote Rendering Output Storage" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="OutputStorage.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.OutputStorage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure Remote Rendering Output Storage</h2>
<% if (!canUseStorage) { %><p><%: cantUseStorageError %></p><% } %>
<table id="list"></table>
<script>
var page={canUseStorage:<%= canUseStorage ? "true" : "false" %>,cantUseStorageError:"<%= HttpUtility.JavaScriptStringEncode(cantUseStorageError) %>",canCreateSasUrls:<%= canCreateSasUrls ? "true" : "false" %>,canUploadBlob:<%= canUploadBlob ? "true" : "false" %>
,canDeleteBlob:<%= canDeleteBlob ? "true" : "false" %>,storageAccountName:"<%= HttpUtility.JavaScriptStringEncode(storageAccountName) %>",outputContainerName:"<%= HttpUtility.JavaScriptStringEncode(outputContainerName) %>"};
apiList('<%= urlPrefix %>/AzureRemoteRendering/Output','list');
</script>
</asp:Content>
