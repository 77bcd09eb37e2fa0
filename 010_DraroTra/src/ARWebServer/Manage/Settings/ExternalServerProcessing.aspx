<%@ Page Title="External Server Processing" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ExternalServerProcessing.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Settings.ExternalServerProcessing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>External Server Processing</h2>
<p>Perl: <span runat="server" id="PerlVersion"></span></p>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/ESP/ExternalServers','list');
</script>
</asp:Content>
