<%@ Page Title="Import / Export" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ImportExport.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.ImportExport" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Import / Export</h2>
<h3>Export</h3>
<asp:LinkButton runat="server" CommandName="export" CommandArgument="models" OnCommand="Test_Command" Text="Export models" />
<asp:Label runat="server" ID="exportTestText" />
<h3>Import</h3>
<asp:DropDownList runat="server" ID="selectzipfile" />
<asp:LinkButton runat="server" CommandName="import" CommandArgument="models" OnCommand="Test_Command" Text="Import models" />
<asp:Label runat="server" ID="importTestText" />
<div runat="server" id="ExceptionResponseDiv"></div>
</asp:Content>
