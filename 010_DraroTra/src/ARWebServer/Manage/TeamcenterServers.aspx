<%@ Page Title="Teamcenter Servers" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="TeamcenterServers.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.TeamcenterServers" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Teamcenter Servers</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/Teamcenter/Servers','list');
</script>
</asp:Content>
