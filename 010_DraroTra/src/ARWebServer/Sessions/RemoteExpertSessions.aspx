<%@ Page Title="Remote Expert Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RemoteExpertSessions.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.RemoteExpertSessions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Remote Expert Sessions</h2>
<p>Ports: <%: portRangeText %>, maximum sessions: <%: maxSession %></p>
<table id="list"></table>
<script>
var page={portRangeText:"<%= HttpUtility.JavaScriptStringEncode(portRangeText) %>",maxSession:"<%= HttpUtility.JavaScriptStringEncode(maxSession) %>"};
apiList('<%= urlPrefix %>/MultiUserSessions/GetRunningRemoteExpert','list');
</script>
</asp:Content>
