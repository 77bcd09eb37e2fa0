<%@ Page Title="Model SAS URLs" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ModelSasUrls.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.ModelSasUrls" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Model SAS URLs</h2>
<% if (!canUseStorage) { %><p><%: cantUseStorageError %></p><% } %>
<table id="list"></table>
<script>
var page={canUseStorage:<%= canUseStorage ? "true" : "false" %>,cantUseStorageError:"<%= HttpUtility.JavaScriptStringEncode(cantUseStorageError) %>",canCreateSasUrls:<%= canCreateSasUrls ? "true" : "false" %>};
apiList('<%= urlPrefix %>/AzureRemoteRendering/ModelIdSasUrls','list');
</script>
</asp:Content>
