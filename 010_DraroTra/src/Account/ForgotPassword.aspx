<%@ Page Title="Forgot password" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ForgotPassword.aspx.cs" Inherits="DraroTra.Account.ForgotPassword" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Forgot password</h2>
<asp:PlaceHolder runat="server" ID="loginForm">
<asp:PlaceHolder runat="server" ID="ErrorMessage" Visible="false"><p><asp:Literal runat="server" ID="FailureText" /></p></asp:PlaceHolder>
<p>E-mail <asp:TextBox runat="server" ID="Email" TextMode="Email" /></p>
<asp:Button runat="server" OnClick="Forgot" Text="Reset password" />
</asp:PlaceHolder>
<asp:PlaceHolder runat="server" ID="DisplayEmail" Visible="false">
<asp:PlaceHolder runat="server" ID="CheckEmailText" Visible="false"><p>Please check your e-mail to reset your password.</p></asp:PlaceHolder>
<p><asp:Literal runat="server" ID="ShowNewPassword" Visible="false" /></p>
<asp:PlaceHolder runat="server" ID="ShowChangePassword" Visible="false"><p><a href="<%= urlPrefix %>/Account/Login">Log in</a> and change this password.</p></asp:PlaceHolder>
</asp:PlaceHolder>
</asp:Content>
