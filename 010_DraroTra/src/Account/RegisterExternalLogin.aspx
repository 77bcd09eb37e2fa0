<%@ Page Title="Register an external login" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RegisterExternalLogin.aspx.cs" Inherits="DraroTra.Account.RegisterExternalLogin" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Register an external login</h2>
<h3><%: ProviderName %></h3>
<asp:ValidationSummary runat="server" ShowModelStateErrors="true" EnableClientScript="false" />
<asp:Panel runat="server" ID="externalLoginActionRequiredPanel" Visible="false">
<p>Name <asp:TextBox runat="server" ID="Name" /></p>
<p<% if (SegregateUsersByCompany) { %> hidden<% } %>>Company <asp:TextBox runat="server" ID="Company" /></p>
<p>E-mail <asp:TextBox runat="server" ID="Email" TextMode="Email" /></p>
<asp:Button runat="server" OnClick="Register_Click" Text="Register" />
<p>Or link it to your existing account:</p>
<p>E-mail <asp:TextBox runat="server" ID="Email1" TextMode="Email" /> Password <asp:TextBox runat="server" ID="Password1" TextMode="Password" /></p>
<asp:Button runat="server" OnClick="PasswordLogin_Click" Text="Log in" />
</asp:Panel>
<asp:Panel runat="server" ID="externalLoginActionCompletedPanel" Visible="false"><p>Your account has been registered. It is enabled once an administrator has reviewed it.</p></asp:Panel>
</asp:Content>
