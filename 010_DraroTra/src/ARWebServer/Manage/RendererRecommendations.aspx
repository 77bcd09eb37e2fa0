<%@ Page Title="Default Renderer Recommendations" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="RendererRecommendations.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.RendererRecommendations" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Default Renderer Recommendations</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/Models/DefaultRendererRecommendations','list');
</script>
</asp:Content>
