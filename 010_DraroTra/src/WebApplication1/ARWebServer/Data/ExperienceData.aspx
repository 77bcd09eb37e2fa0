<%@ Page Title="Experience Data" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ExperienceData.aspx.cs" Inherits="WebApplication1.ARWebServer.Data.ExperienceData" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Experience Data</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/ExperienceData/ProductionLayout/Component','list');
</script>
</asp:Content>
