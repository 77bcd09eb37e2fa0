<%@ Page Title="Locked out" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Lockout.aspx.cs" Inherits="DraroTra.Account.Lockout" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Locked out</h2>
<p>This account has been locked out after too many failed log-in attempts. Please try again later.</p>
</asp:Content>
