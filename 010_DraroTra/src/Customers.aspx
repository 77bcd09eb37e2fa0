<%@ Page Title="Customers" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Customers.aspx.cs" Inherits="DraroTra.Customers" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Customers</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/Customers/json','list');
</script>
</asp:Content>
