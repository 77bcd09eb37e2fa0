<%@ Page Title="Model Viewer" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ModelWebViewer.aspx.cs" Inherits="DraroTra.ARWebServer.Data.ModelWebViewer" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Model Viewer</h2>
<a href="<%= urlPrefix %>/ARWebServer/Data/Models">Back</a>
<table id="list"></table>
<script>
var page={viewerBackgroundColour1:"<%= HttpUtility.JavaScriptStringEncode(viewerBackgroundColour1) %>",viewerBackgroundColour2:"<%= HttpUtility.JavaScriptStringEncode(viewerBackgroundColour2) %>",viewerFacetEdgesColour:"<%= HttpUtility.JavaScriptStringEncode(viewerFacetEdgesColour) %>",viewerSelectionColour:"<%= HttpUtility.JavaScriptStringEncode(viewerSelectionColour) %>"
};
apiList('<%= urlPrefix %>/Models/{id}/info'.replace('{id}',encodeURIComponent(new URLSearchParams(location.search).get('id'))),'list');
</script>
</asp:Content>
