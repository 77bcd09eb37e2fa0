<%@ Page Title="Register" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Register.aspx.cs" Inherits="DraroTra.Account.Register" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Register</h2>
<p><asp:Literal runat="server" ID="ErrorMessage" /></p>
<p>Name <asp:TextBox runat="server" ID="Name" /></p>
<p<% if (SegregateUsersByCompany) { %> hidden<% } %>>Company <asp:TextBox runat="server" ID="Company" /></p>
<p>E-mail <asp:TextBox runat="server" ID="Email" TextMode="Email" /></p>
<p>Password <asp:TextBox runat="server" ID="Password" TextMode="Password" /></p>
<p>Confirm password <asp:TextBox runat="server" ID="ConfirmPassword" TextMode="Password" /> <asp:CompareValidator runat="server" ControlToValidate="ConfirmPassword" ControlToCompare="Password" EnableClientScript="false" Display="Dynamic" ValidationGroup="" ErrorMessage="The passwords do not match." /></p>
<asp:Button runat="server" OnClick="CreateUser_Click" Text="Register" />
<asp:ListView runat="server" ID="providerDetails" SelectMethod="GetProviderNames" ViewStateMode="Disabled">
<ItemTemplate><asp:Button runat="server" Text='<%# "Register with " + Container.DataItem %>' CommandArgument='<%# Container.DataItem %>' OnCommand="ExternalLoginCommandBtn_Click" /></ItemTemplate>
</asp:ListView>
</asp:Content>
