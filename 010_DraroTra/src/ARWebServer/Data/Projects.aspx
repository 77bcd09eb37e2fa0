<%@ Page Title="Projects" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Projects.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Projects" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Projects</h2>
<select id="countryHtml"><%= countryHtml %></select>
<table id="list"></table>
<script>
var page={canCreate:<%= canCreate ? "true" : "false" %>,canEdit:<%= canEdit ? "true" : "false" %>,canDelete:<%= canDelete ? "true" : "false" %>,showDeepLinkUrls:<%= showDeepLinkUrls ? "true" : "false" %>
};
apiList('<%= urlPrefix %>/Projects','list');
</script>
</asp:Content>
