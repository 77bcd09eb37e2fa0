<%@ Page Title="Collaboration Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Sessions.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.MultiUserSessions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Collaboration Sessions</h2>
<p>Ports: <%: portRangeText %>, maximum sessions: <%: maxSession %></p>
<% if (!canUseSessions) { %><p><%: cantUseSessionsError %></p><% } %>
<table id="list"></table>
<script>
var page={portRangeText:"<%= HttpUtility.JavaScriptStringEncode(portRangeText) %>",maxSession:"<%= HttpUtility.JavaScriptStringEncode(maxSession) %>",canUseSessions:<%= canUseSessions ? "true" : "false" %>,cantUseSessionsError:"<%= HttpUtility.JavaScriptStringEncode(cantUseSessionsError) %>"
};
apiList('<%= urlPrefix %>/MultiUserSessions/GetRunning','list');
</script>
</asp:Content>
