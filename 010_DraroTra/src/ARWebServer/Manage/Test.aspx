<%@ Page Title="Test" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Test.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Test" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Test</h2>
<h3>E-mail</h3>
<p>SMTP host: <asp:Label runat="server" ID="smtphost_Label" />, port: <asp:Label runat="server" ID="smtpport_Label" />, login: <asp:Label runat="server" ID="smtplogin_Label" /></p>
<p>Send to: <asp:TextBox runat="server" ID="SendToAddressTextBox" TextMode="Email" /> <asp:LinkButton runat="server" ID="SendTestEmailButton" CommandName="testsend" CommandArgument="email" OnCommand="Test_Command" Text="Send test e-mail" /></p>
<div runat="server" id="TestResponseDiv"></div>
<div runat="server" id="TestTpmMsgDiv"></div>
</asp:Content>
