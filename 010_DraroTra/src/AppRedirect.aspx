<%@ Page Title="Open in the app" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="AppRedirect.aspx.cs" Inherits="DraroTra.AppRedirect" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Open in the app</h2>
<p>Open this link on a device with the app installed.</p>
<p>Server: <%: Request.QueryString["server"] %></p>
</asp:Content>
