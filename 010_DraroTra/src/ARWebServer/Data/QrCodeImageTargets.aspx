<%@ Page Title="QR Code Image Targets" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="QrCodeImageTargets.aspx.cs" Inherits="DraroTra.ARWebServer.Data.QrCodeImageTargets" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>QR Code Image Targets</h2>
<table id="list"></table>
<script>
var page={jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,canUpload:<%= canUpload ? "true" : "false" %>,canEditDelete:<%= canEditDelete ? "true" : "false" %>,canRescanExternalDirectories:<%= canRescanExternalDirectories ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>
};
apiList('<%= urlPrefix %>/QrCodes/ImageTargets','list');
</script>
</asp:Content>
