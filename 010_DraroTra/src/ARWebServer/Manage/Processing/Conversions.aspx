<%@ Page Title="Conversions" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Conversions.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Processing.Conversions" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Conversions</h2>
<asp:Label runat="server" ID="convListMarkup" />
<p>Formats: <select id="formats"><%= FormatOptions %></select></p>
<table id="list"></table>
<script>apiList('<%= urlPrefix %>/FileConversion/Conversions','list');</script>
</asp:Content>
