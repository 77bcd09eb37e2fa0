<%@ Page Title="Edit Checklist Template" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="EditChecklistTemplate.aspx.cs" Inherits="WebApplication1.ARWebServer.Manage.EditChecklistTemplate" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Edit Checklist Template</h2>

</asp:Content>
