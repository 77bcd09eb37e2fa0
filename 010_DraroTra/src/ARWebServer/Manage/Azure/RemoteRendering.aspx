<%@ Page Title="Azure Remote Rendering" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RemoteRendering.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.RemoteRendering" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure Remote Rendering</h2>
<% if (!canUseArr) { %><p><%: cantUseArrError %></p><% } %>
<ul><%= regionListItemMarkup %></ul>
<select id="regionSelectOptionsMarkup"><%= regionSelectOptionsMarkup %></select>
<table id="list"></table>
<script>
var page={canUseArr:<%= canUseArr ? "true" : "false" %>,cantUseArrError:"<%= HttpUtility.JavaScriptStringEncode(cantUseArrError) %>",canCreateSession:<%= canCreateSession ? "true" : "false" %>,canEditSession:<%= canEditSession ? "true" : "false" %>
,canStopSession:<%= canStopSession ? "true" : "false" %>,canDeleteBlob:<%= canDeleteBlob ? "true" : "false" %>};
apiList('<%= urlPrefix %>/AzureRemoteRendering/Sessions','list');
</script>
</asp:Content>
