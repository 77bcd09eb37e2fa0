<%@ Page Title="External logins" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ManageLogins.aspx.cs" Inherits="DraroTra.Account.ManageLogins" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>External logins</h2>
<asp:PlaceHolder runat="server" ID="successMessage" Visible="false"><p><%: SuccessMessage %></p></asp:PlaceHolder>
<asp:ListView runat="server" SelectMethod="GetLogins" DeleteMethod="RemoveLogin" DataKeyNames="LoginProvider,ProviderKey" ViewStateMode="Disabled">
<LayoutTemplate><table><tr runat="server" id="itemPlaceholder"></tr></table></LayoutTemplate>
<ItemTemplate><tr><td><%# Eval("LoginProvider") %></td><td><asp:Button runat="server" Text="Remove" CommandName="Delete" Visible="<%# CanRemoveExternalLogins %>" /></td></tr></ItemTemplate>
<EmptyDataTemplate><p>There are no external logins.</p></EmptyDataTemplate>
</asp:ListView>
</asp:Content>
