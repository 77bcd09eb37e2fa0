<%@ Page Title="TDP" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="TDP.aspx.cs" Inherits="DraroTra.ARWebServer.Help.TDP" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>TDP</h2>
<p>TDP packages (.tdp) are zip files with a manifest.xml, edited with the TDP Manager and uploaded to this server.</p>
<a href="<%= urlPrefix %>/ARWebServer/Data/Upload">Upload</a>
</asp:Content>
