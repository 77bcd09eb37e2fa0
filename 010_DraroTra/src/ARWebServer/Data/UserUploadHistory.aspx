<%@ Page Title="User Upload History" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UserUploadHistory.aspx.cs" Inherits="DraroTra.ARWebServer.Data.UserUploadHistory" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>User Upload History</h2>
<div id="additionalOutputsCheckboxMarkup"><%= additionalOutputsCheckboxMarkup %></div>
<div id="prevAdditionalOutputsCheckboxMarkup"><%= prevAdditionalOutputsCheckboxMarkup %></div>
<script>if(window.jQuery){<%= additionalOutputsCheckboxMarkupScript %>}</script>
<table id="list"></table>
<script>
var page={canDownloadInputFile:<%= canDownloadInputFile ? "true" : "false" %>,DefaultProcId:"<%= HttpUtility.JavaScriptStringEncode(DefaultProcId) %>",canManage:<%= canManage ? "true" : "false" %>};
apiList('<%= urlPrefix %>/FileConversion/Report/json','list');
</script>
</asp:Content>
