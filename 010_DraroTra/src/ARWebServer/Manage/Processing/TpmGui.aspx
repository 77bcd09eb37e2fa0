<%@ Page Title="TPM GUI" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="TpmGui.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Processing.TpmGui" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>TPM GUI</h2>
<table id="list"></table>
<script>
var page={canManage:<%= canManage ? "true" : "false" %>};
apiList('<%= urlPrefix %>/FileConversion/TpmProcesses','list');
</script>
</asp:Content>
