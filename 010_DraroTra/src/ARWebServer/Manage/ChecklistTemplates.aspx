<%@ Page Title="Checklist Templates" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ChecklistTemplates.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.ChecklistTemplates" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Checklist Templates</h2>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>};

</script>
</asp:Content>
