<%@ Page Title="Contact" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Contact.aspx.cs" Inherits="DraroTra.Contact" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Contact</h2>
<p>Contact your system administrator.</p>
</asp:Content>
