<%@ Page Title="Machines" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Machines.aspx.cs" Inherits="DraroTra.ARWebServer.Licensing.Machines" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Machines</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/Machines/json','list');
</script>
</asp:Content>
