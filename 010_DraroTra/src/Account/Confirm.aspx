<%@ Page Title="Account confirmation" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Confirm.aspx.cs" Inherits="DraroTra.Account.Confirm" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Account confirmation</h2>
<asp:PlaceHolder runat="server" ID="successPanel" Visible="false"><p>Thank you for confirming your e-mail address. <a href="<%= urlPrefix %>/Account/Login">Log in</a></p></asp:PlaceHolder>
<asp:PlaceHolder runat="server" ID="errorPanel" Visible="false"><p>The e-mail address could not be confirmed. <%: StatusMessage %></p></asp:PlaceHolder>
</asp:Content>
