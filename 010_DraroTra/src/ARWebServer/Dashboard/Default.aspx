<%@ Page Title="Dashboard" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Dashboard.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Dashboard</h2>
<select id="country"><%= countryHtml %></select>
<% if (userBasedLicensing) { %><select id="user"><%= userDropDownHtml %></select><% } %>
<table id="list"></table>
<script>apiList('<%= urlPrefix %>/GraphData/UploadTimeline/json','list');</script>
</asp:Content>
