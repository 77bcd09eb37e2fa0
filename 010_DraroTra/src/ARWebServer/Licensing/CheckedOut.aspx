<%@ Page Title="Checked Out Licences" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="CheckedOut.aspx.cs" Inherits="DraroTra.ARWebServer.Licensing.CheckedOut" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Checked Out Licences</h2>
<table id="list"></table>
<script>
var page={testCheckout:<%= testCheckout ? "true" : "false" %>};
apiList('<%= urlPrefix %>/License/AllCheckouts/json','list');
</script>
</asp:Content>
