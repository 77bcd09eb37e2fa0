<%@ Page Title="Saved Collaboration Sessions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Saved.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.Saved" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Saved Collaboration Sessions</h2>
<table id="list"></table>
<script>
var page={canMakePdf:<%= canMakePdf ? "true" : "false" %>};
apiList('<%= urlPrefix %>/MultiUserSessions/Templates','list');
</script>
</asp:Content>
