<%@ Page Title="Resolved License Requests" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ResolvedLicenceRequests.aspx.cs" Inherits="DraroTra.ResolvedLicenceRequests" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Resolved License Requests</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/RequestsComp/json','list');
</script>
</asp:Content>
