<%@ Page Title="Home" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="_Default.aspx.cs" Inherits="DraroTra._Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Home</h2>
<a href="<%= urlPrefix %>/ARWebServer/">Continue</a>
</asp:Content>
