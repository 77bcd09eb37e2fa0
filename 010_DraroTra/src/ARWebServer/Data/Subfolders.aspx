<%@ Page Title="Subfolders" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Subfolders.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Subfolders" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Subfolders</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/UserData/Folders','list');
</script>
</asp:Content>
