<%@ Page Title="E-mail Templates" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="EditEmailTemplates.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Settings.EditEmailTemplates" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>E-mail Templates</h2>
<asp:Panel runat="server" ID="MainAccordionDiv"><table id="list"></table></asp:Panel>
<script>apiList('<%= urlPrefix %>/api/Settings/EmailTemplates','list');</script>
</asp:Content>
