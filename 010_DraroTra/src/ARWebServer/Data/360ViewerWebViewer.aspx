<%@ Page Title="360 Viewer" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="360ViewerWebViewer.aspx.cs" Inherits="DraroTra.ARWebServer.Data._360ViewerWebViewer" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>360 Viewer</h2>
<a href="<%= urlPrefix %>/ARWebServer/Data/360Viewer">Back</a>
<table id="list"></table>
<script>
var page={viewerBackgroundColour:"<%= HttpUtility.JavaScriptStringEncode(viewerBackgroundColour) %>"};
apiList('<%= urlPrefix %>/360Viewer/{id}'.replace('{id}',encodeURIComponent(new URLSearchParams(location.search).get('id'))),'list');
</script>
</asp:Content>
