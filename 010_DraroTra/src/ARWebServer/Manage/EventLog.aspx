<%@ Page Title="Event Log" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="EventLog.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.EventLog" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Event Log</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/UsageData/All/json','list');
</script>
</asp:Content>
