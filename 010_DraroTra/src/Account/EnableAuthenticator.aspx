<%@ Page Title="Authenticator app" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="EnableAuthenticator.aspx.cs" Inherits="DraroTra.Account.EnableAuthenticator" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Authenticator app</h2>
<p>Add this account to your authenticator app: <a href="<%: _qrCodeText %>"><%: _qrCodeText %></a><br />Key: <%: _secretKey %></p>
<p>Code <asp:TextBox runat="server" ID="AuthCode" autocomplete="off" /> <asp:Button runat="server" OnClick="AuthCode_Click" Text="Verify" /></p>
<p><asp:Literal runat="server" ID="ErrorMessage" /></p>
</asp:Content>
