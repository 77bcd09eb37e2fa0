<%@ Page Title="CDs" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Cds.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Processing.Cds" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>CDs</h2>
<asp:Label runat="server" ID="cdListMarkup" />
<table id="list"></table>
<script>apiList('<%= urlPrefix %>/FileConversion/Cds','list');</script>
</asp:Content>
