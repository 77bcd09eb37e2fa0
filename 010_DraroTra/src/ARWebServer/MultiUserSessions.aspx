<%@ Page Title="Collaboration Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MultiUserSessions.aspx.cs" Inherits="DraroTra.ARWebServer.MultiUserSessions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Collaboration Sessions</h2>
<p>Ports: <%: portRangeText %>, maximum sessions: <%: maxSession %></p>
<table id="list"></table>
<script>
var page={portRangeText:"<%= HttpUtility.JavaScriptStringEncode(portRangeText) %>",maxSession:"<%= HttpUtility.JavaScriptStringEncode(maxSession) %>"};
apiList('<%= urlPrefix %>/MultiUserSessions/GetRunning','list');
</script>
</asp:Content>
