<%@ Page Title="Azure Remote Rendering Conversion Logs" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RemoteRenderingConversionLogs.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.RemoteRenderingConversionLogs" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure Remote Rendering Conversion Logs</h2>
<% if (!canUseArr) { %><p><%: cantUseArrError %></p><% } %>
<table id="list"></table>
<script>
var page={canUseArr:<%= canUseArr ? "true" : "false" %>,cantUseArrError:"<%= HttpUtility.JavaScriptStringEncode(cantUseArrError) %>"};
apiList('<%= urlPrefix %>/AzureRemoteRendering/ConversionLogs','list');
</script>
</asp:Content>
