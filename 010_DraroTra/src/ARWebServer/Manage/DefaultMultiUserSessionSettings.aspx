<%@ Page Title="Multi User Session Default Settings" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="DefaultMultiUserSessionSettings.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.DefaultMultiUserSessionSettings" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Multi User Session Default Settings</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/MultiUserSessions/Settings','list');
</script>
</asp:Content>
