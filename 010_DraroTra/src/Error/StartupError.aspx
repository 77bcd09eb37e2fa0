<%@ Page Title="Startup Error" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="StartupError.aspx.cs" Inherits="DraroTra.Error.StartupError" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Startup Error</h2>
<p><%= AppError %></p>
<div runat="server" id="StartupDisplayDiv"></div>
<div runat="server" id="ErrorResolveDisplayDiv"></div>
<%= ErrorResolveLink %>
<p>Build <%: BuildVersion %>, <%: BuildDate %></p>
</asp:Content>
