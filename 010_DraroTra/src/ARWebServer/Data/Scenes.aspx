<%@ Page Title="Scenes" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Scenes.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Scenes" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Scenes</h2>
<table id="list"></table>
<script>
var page={canVisualize:<%= canVisualize ? "true" : "false" %>,canUpload:<%= canUpload ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>
,showViewMetadata:<%= showViewMetadata ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>};
apiList('<%= urlPrefix %>/ExternalScenes','list');
</script>
</asp:Content>
