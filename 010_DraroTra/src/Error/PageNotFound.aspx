<%@ Page Title="Page Not Found" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="PageNotFound.aspx.cs" Inherits="DraroTra.Error.PageNotFound" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Page Not Found</h2>
<p>The page you asked for does not exist.</p>
<asp:HyperLink runat="server" ID="BackHyperlink" />
</asp:Content>
