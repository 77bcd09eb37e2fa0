<%@ Page Title="Log in" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="DraroTra.Account.Login" %>
<%@ Register Src="~/Account/OpenAuthProviders.ascx" TagPrefix="uc" TagName="OpenAuthProviders" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Log in</h2>
<asp:PlaceHolder runat="server" ID="ErrorMessage" Visible="false"><p><asp:Literal runat="server" ID="FailureText" /></p></asp:PlaceHolder>
<p>E-mail <asp:TextBox runat="server" ID="Email" TextMode="Email" /></p>
<p>Password <asp:TextBox runat="server" ID="Password" TextMode="Password" /></p>
<p><asp:CheckBox runat="server" ID="RememberMe" Text="Remember me?" /></p>
<asp:Button runat="server" OnClick="LogIn" Text="Log in" />
<p><asp:HyperLink runat="server" ID="RegisterHyperLink" ViewStateMode="Disabled">Register as a new user</asp:HyperLink>
<asp:HyperLink runat="server" ID="ForgotPasswordHyperLink" NavigateUrl="~/Account/ForgotPassword" Visible="false">Forgot your password?</asp:HyperLink>
<asp:HyperLink runat="server" ID="AwaitingVerificationEmailHyperLink">Resend the verification e-mail</asp:HyperLink></p>
<uc:OpenAuthProviders runat="server" ID="OpenAuthLogin" />
</asp:Content>
