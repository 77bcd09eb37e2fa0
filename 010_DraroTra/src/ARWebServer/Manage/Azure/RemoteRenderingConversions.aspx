<%@ Page Title="Azure Remote Rendering Conversions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RemoteRenderingConversions.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Azure.RemoteRenderingConversions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Azure Remote Rendering Conversions</h2>
<% if (!canUseArr) { %><p><%: cantUseArrError %></p><% } %>
<table id="list"></table>
<script>
var page={canUseArr:<%= canUseArr ? "true" : "false" %>,cantUseArrError:"<%= HttpUtility.JavaScriptStringEncode(cantUseArrError) %>"};
apiList('<%= urlPrefix %>/AzureRemoteRendering/ArrConversions','list');
</script>
</asp:Content>
