<%@ Page Title="Populate Part Metadata" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="PopulateWebData.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.PopulateWebData" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Populate Part Metadata</h2>

</asp:Content>
