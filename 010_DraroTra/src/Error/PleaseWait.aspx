<%@ Page Title="Please Wait" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="PleaseWait.aspx.cs" Inherits="DraroTra.Error.PleaseWait" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Please Wait</h2>
<p>The server is starting.</p>
<div runat="server" id="StartupDisplayDiv"></div>
<script>setTimeout(function(){location.href='<%= HttpUtility.JavaScriptStringEncode(redirectUrl) %>'},5000);</script>
</asp:Content>
