<%@ Page Title="Material Definitions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MaterialDefinitions.aspx.cs" Inherits="WebApplication1.ARWebServer.Manage.MaterialDefinitions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Material Definitions</h2>
<table id="list"></table>
<script>
var page={canEditDeleteCreate:<%= canEditDeleteCreate ? "true" : "false" %>};
apiList('<%= urlPrefix %>/MaterialDefinitions','list');
</script>
</asp:Content>
