<%@ Page Title="Previous Collaboration Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Previous.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.Previous" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Previous Collaboration Sessions</h2>
<table id="list"></table>
<script>
var page={canMakePdf:<%= canMakePdf ? "true" : "false" %>};
apiList('<%= urlPrefix %>/MultiUserSessions/GetPrevious','list');
</script>
</asp:Content>
