<%@ Page Title="Phone number" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="AddPhoneNumber.aspx.cs" Inherits="DraroTra.Account.AddPhoneNumber" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Phone number</h2>
<p><asp:Literal runat="server" ID="ErrorMessage" /></p>
<p>Phone number <asp:TextBox runat="server" ID="PhoneNumber" TextMode="Phone" /></p>
<asp:Button runat="server" OnClick="PhoneNumber_Click" Text="Submit" />
</asp:Content>
