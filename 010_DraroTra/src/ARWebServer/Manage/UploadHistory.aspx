<%@ Page Title="Upload History" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UploadHistory.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.UploadHistory" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Upload History</h2>
<div id="additionalOutputsCheckboxMarkup"><%= additionalOutputsCheckboxMarkup %></div>
<div id="prevAdditionalOutputsCheckboxMarkup"><%= prevAdditionalOutputsCheckboxMarkup %></div>
<script>if(window.jQuery){<%= additionalOutputsCheckboxMarkupScript %>}</script>
<table id="list"></table>
<script>
var page={canDownloadInputFile:<%= canDownloadInputFile ? "true" : "false" %>,canManage:<%= canManage ? "true" : "false" %>,DefaultProcId:"<%= HttpUtility.JavaScriptStringEncode(DefaultProcId) %>"};
apiList('<%= urlPrefix %>/FileConversion/Report/json','list');
</script>
</asp:Content>
