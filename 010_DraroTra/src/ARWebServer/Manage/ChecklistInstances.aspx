<%@ Page Title="Checklist Instances" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ChecklistInstances.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.ChecklistInstances" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Checklist Instances</h2>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>};

</script>
</asp:Content>
