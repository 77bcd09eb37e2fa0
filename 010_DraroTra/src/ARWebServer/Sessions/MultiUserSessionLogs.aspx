<%@ Page Title="Collaboration Session Logs" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MultiUserSessionLogs.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.MultiUserSessionLogs" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Collaboration Session Logs</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/MultiUserSessions/Logs','list');
</script>
</asp:Content>
