<%@ Page Title="Edit Guide" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="EditGuide.aspx.cs" Inherits="DraroTra.ARWebServer.Data.EditGuide" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Edit Guide</h2>
<a href="<%= urlPrefix %>/ARWebServer/Data/Guides">Back</a>
<table id="list"></table>
<script>
var page={};
apiList('<%= urlPrefix %>/Guides/{id}/info'.replace('{id}',encodeURIComponent(new URLSearchParams(location.search).get('id'))),'list');
</script>
</asp:Content>
