<%@ Page Title="Client Apps" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ClientApps.aspx.cs" Inherits="DraroTra.ARWebServer.ClientApps" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Client Apps</h2>
<div runat="server" id="cap"></div>
<div runat="server" id="def"><p>No client application links are configured.</p></div>
</asp:Content>
