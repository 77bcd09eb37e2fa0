<%@ Page Title="Advanced Process Settings" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="AdvProcSettingFiles.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.AdvProcSettingFiles" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Advanced Process Settings</h2>
<% if (canUpload) { %><a href="<%= urlPrefix %>/ARWebServer/Manage/UploadAdvProcSetting">Upload</a><% } %>
<table id="list"></table>
<script>
var page={canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>};
apiList('<%= urlPrefix %>/AdvProcSetting','list');
</script>
</asp:Content>
