<%@ Page Title="Error" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Error.aspx.cs" Inherits="DraroTra.Error.ErrorPage" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Error</h2>
<p><asp:Label runat="server" ID="FriendlyErrorMsg" /></p>
<asp:Panel runat="server" ID="DetailedErrorPanel" Visible="false">
<p>Type: <asp:Label runat="server" ID="ErrorType" /><br />Message: <asp:Label runat="server" ID="ErrorMsg" /><br />Handler: <asp:Label runat="server" ID="ErrorHandler" /></p>
<asp:Panel runat="server" ID="ExceptionsDiv"><asp:Literal runat="server" ID="FullInfoText" /></asp:Panel>
</asp:Panel>
</asp:Content>
