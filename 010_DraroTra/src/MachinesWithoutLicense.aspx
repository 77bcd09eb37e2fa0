<%@ Page Title="Machines Without License" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MachinesWithoutLicense.aspx.cs" Inherits="DraroTra.MachinesWithoutLicense" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Machines Without License</h2>
<p>Maximum licence length: <%= MaxLicLengthMonths %> months (expiry up to <%: MaxLicExpDate %>); default customer e-mail: <%: DefaultCustomerEmail %></p>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/Machines/json','list');
</script>
</asp:Content>
