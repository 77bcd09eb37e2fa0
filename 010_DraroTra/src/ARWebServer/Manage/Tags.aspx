<%@ Page Title="Tags" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Tags.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Tags" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Tags</h2>
<table id="list"></table>
<script>
var page={canEditDeleteCreate:<%= canEditDeleteCreate ? "true" : "false" %>};
apiList('<%= urlPrefix %>/Tags/Keys','list');
</script>
</asp:Content>
