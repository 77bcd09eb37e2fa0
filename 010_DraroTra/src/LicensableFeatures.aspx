<%@ Page Title="Licensable Features" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="LicensableFeatures.aspx.cs" Inherits="DraroTra.LicensableFeatures" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Licensable Features</h2>
<table id="list"></table>
<script>var page={canEdit:<%= canEdit ? "true" : "false" %>};apiList('<%= ResolveClientUrl("~").TrimEnd('/') %>/License/LicensableFeatures/json','list');</script>
</asp:Content>
