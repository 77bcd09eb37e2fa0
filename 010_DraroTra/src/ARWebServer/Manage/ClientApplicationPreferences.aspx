<%@ Page Title="Client Application Preferences" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ClientApplicationPreferences.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.ClientApplicationPreferences" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Client Application Preferences</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/ClientApp/Preferences','list');
</script>
</asp:Content>
