<%@ Page Title="Access Denied" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="AccessDenied.aspx.cs" Inherits="DraroTra.Error.AccessDenied" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Access Denied</h2>
<p><asp:Label runat="server" ID="YourSignInStatus" /></p>
<p><asp:Label runat="server" ID="AccessDeniedDesciption" Text="You do not have permission to view this page." /></p>
<asp:HyperLink runat="server" ID="BackHyperlink" />
</asp:Content>
