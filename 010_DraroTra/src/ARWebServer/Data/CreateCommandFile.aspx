<%@ Page Title="Create Command File" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="CreateCommandFile.aspx.cs" Inherits="DraroTra.ARWebServer.Data.CreateCommandFile" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Create Command File</h2>
<a href="<%= urlPrefix %>/ARWebServer/Data/Models">Back</a>
<table id="list"></table>
<script>
var page={viewerBackgroundColour1:"<%= HttpUtility.JavaScriptStringEncode(viewerBackgroundColour1) %>",viewerBackgroundColour2:"<%= HttpUtility.JavaScriptStringEncode(viewerBackgroundColour2) %>",viewerFacetEdgesColour:"<%= HttpUtility.JavaScriptStringEncode(viewerFacetEdgesColour) %>",viewerSelectionColour:"<%= HttpUtility.JavaScriptStringEncode(viewerSelectionColour) %>"
,viewerSelectionColour2:"<%= HttpUtility.JavaScriptStringEncode(viewerSelectionColour2) %>",outputTypes:<%= new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(outputTypes) %>};
apiList('<%= urlPrefix %>/CommandFile/{id}'.replace('{id}',encodeURIComponent(new URLSearchParams(location.search).get('id'))),'list');
</script>
</asp:Content>
