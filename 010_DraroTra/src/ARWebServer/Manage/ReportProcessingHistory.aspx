<%@ Page Title="Report Processing History" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ReportProcessingHistory.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.ReportProcessingHistory" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Report Processing History</h2>
<table id="list"></table>
<script>
var page={canManage:<%= canManage ? "true" : "false" %>};
apiList('<%= urlPrefix %>/FileConversion/Report/json','list');
</script>
</asp:Content>
