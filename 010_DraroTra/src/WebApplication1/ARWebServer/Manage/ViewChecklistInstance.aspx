<%@ Page Title="Checklist Instance" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ViewChecklistInstance.aspx.cs" Inherits="WebApplication1.ARWebServer.Manage.ViewChecklistInstance" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Checklist Instance</h2>

</asp:Content>
