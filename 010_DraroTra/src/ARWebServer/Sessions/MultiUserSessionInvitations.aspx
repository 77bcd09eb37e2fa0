<%@ Page Title="Invitations" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MultiUserSessionInvitations.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.MultiUserSessionInvitations" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Invitations</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/MultiUserSessions','list');
</script>
</asp:Content>
