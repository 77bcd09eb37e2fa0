<%@ Page Title="Comments" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MultiUserSessionComments.aspx.cs" Inherits="DraroTra.ARWebServer.Sessions.MultiUserSessionComments" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Comments</h2>
<table id="list"></table>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>};
apiList('<%= urlPrefix %>/MultiUserSessions/TemplateInstances','list');
</script>
</asp:Content>
