<%@ Page Title="Licenses" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Licenses.aspx.cs" Inherits="DraroTra.Licenses" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Licenses</h2>
<p>Maximum licence length: <%= MaxLicLengthMonths %> months (expiry up to <%: MaxLicExpDate %>); default customer e-mail: <%: DefaultCustomerEmail %></p>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/Requests/json','list');
</script>
</asp:Content>
