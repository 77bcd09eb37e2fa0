<%@ Page Title="Resend verification e-mail" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ResendVerifyEmail.aspx.cs" Inherits="DraroTra.Account.ResendVerifyEmail" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Resend verification e-mail</h2>
<asp:PlaceHolder runat="server" ID="loginForm">
<asp:PlaceHolder runat="server" ID="ErrorMessage" Visible="false"><p><asp:Literal runat="server" ID="FailureText" /></p></asp:PlaceHolder>
<p>E-mail <asp:TextBox runat="server" ID="Email" TextMode="Email" /></p>
<asp:Button runat="server" OnClick="ResendConfEmail" Text="Resend" />
</asp:PlaceHolder>
<asp:PlaceHolder runat="server" ID="DisplayEmail" Visible="false"><p>Please check your e-mail to verify your account.</p></asp:PlaceHolder>
</asp:Content>
