<%@ Page Title="Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Sessions</h2>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/Sessions">Collaboration Sessions</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/Previous">Previous</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/Saved">Saved</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/MultiUserSessionInvitations">Invitations</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/MultiUserSessionComments">Comments</a>
<a href="<%= urlPrefix %>/ARWebServer/Sessions/MultiUserSessionLogs">Logs</a>
<% if (CanSeeRemoteExpert) { %><a href="<%= urlPrefix %>/ARWebServer/Sessions/RemoteExpertSessions">Remote Expert Sessions</a><% } %>
</asp:Content>
