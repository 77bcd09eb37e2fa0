<%@ Page Title="Upload Non Processed Files" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UploadNonProc.aspx.cs" Inherits="DraroTra.ARWebServer.Data.UploadNonProc" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Upload Non Processed Files</h2>
<p><input type="file" name="file" <%= acceptFileInputAttribute %> /></p>
<label><input type="radio" name="UploadFolder" value="Self" checked="checked" /> My folder</label>
<label runat="server" id="Radio_UploadToCommon"><input type="radio" name="UploadFolder" value="Common" /> Common folder</label>
<label runat="server" id="Radio_UploadToAnotherUser"><input type="radio" name="UploadFolder" value="User" /> User: <asp:DropDownList runat="server" ID="UserDropdownList" /></label>
<label runat="server" id="Radio_UploadToProject"><input type="radio" name="UploadFolder" value="Project" /> Project: <asp:DropDownList runat="server" ID="ProjectDropdownList" /></label>
<% if (ProcessExternaly) { %><p>External server: <select name="ProcessOnExternalServerUrl"><%= extServerChoicesHtml %></select></p><% } %>
<script>var page={jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>
,commonFolderId:"<%= HttpUtility.JavaScriptStringEncode(commonFolderId) %>",userFolderId:"<%= HttpUtility.JavaScriptStringEncode(userFolderId) %>",uploadChunkSizeBytes:<%= uploadChunkSizeBytes %>,restrictUploadTypes:<%= restrictUploadTypes ? "true" : "false" %>
,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>,ProcessExternaly:<%= ProcessExternaly ? "true" : "false" %>};</script>
<p><button type="button" onclick="upload()">Upload</button> <span id="status"></span></p>
<script>
function upload(){var s=document.getElementById('status');s.textContent='Uploading...';
var f=new FormData(document.forms[0]);['User','Project'].forEach(function(n){var e=document.querySelector('select[name$='+n+'DropdownList]');if(e)f.append('UploadTo'+n,e.value)});
fetch('<%= urlPrefix %>/NonProc/upload',{method:'POST',credentials:'same-origin',body:f}).then(function(r){s.textContent=r.status==200?'Done':'Failed ('+r.status+')'})}
</script>
</asp:Content>
