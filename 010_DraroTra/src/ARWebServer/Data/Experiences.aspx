<%@ Page Title="Experiences" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Experiences.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Experiences" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Experiences</h2>
<select id="ExperienceTypeChoicesHtml"><%= ExperienceTypeChoicesHtml %></select>
<table id="list"></table>
<script>
var page={canEditDelete:<%= canEditDelete ? "true" : "false" %>,canDownload:<%= canDownload ? "true" : "false" %>,canDownloadAs:<%= canDownloadAs ? "true" : "false" %>,predefinedPropertyJson:<%= predefinedPropertyJson ?? "null" %>
};
apiList('<%= urlPrefix %>/Experiences','list');
</script>
</asp:Content>
