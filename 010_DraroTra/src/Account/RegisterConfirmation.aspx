<%@ Page Title="Registration" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RegisterConfirmation.aspx.cs" Inherits="DraroTra.Account.RegisterConfirmation" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Registration</h2>
<p>Your account has been created. It is enabled once an administrator has reviewed it.</p>
<a href="<%= urlPrefix %>/Account/Login">Log in</a>
</asp:Content>
