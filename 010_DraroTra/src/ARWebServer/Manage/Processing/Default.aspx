<%@ Page Title="File Processing" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Processing.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>File Processing</h2>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Processing/Cds">CDs</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Processing/Conversions">Conversions</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/Processing/TpmGui">TPM GUI</a>
<a href="<%= urlPrefix %>/ARWebServer/Manage/CadVendorSoftware">CAD Vendor Software</a>
</asp:Content>
