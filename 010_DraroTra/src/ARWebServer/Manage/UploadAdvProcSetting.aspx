<%@ Page Title="Upload Advanced Process Setting" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UploadAdvProcSetting.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.UploadAdvProcSetting" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Upload Advanced Process Setting</h2>
<p><input type="file" name="file" /></p>
<script>var page={uploadChunkSizeBytes:<%= uploadChunkSizeBytes %>};</script>
<p><button type="button" onclick="upload()">Upload</button> <span id="status"></span></p>
<script>
function upload(){var s=document.getElementById('status');s.textContent='Uploading...';
var f=new FormData(document.forms[0]);['User','Project'].forEach(function(n){var e=document.querySelector('select[name$='+n+'DropdownList]');if(e)f.append('UploadTo'+n,e.value)});
fetch('<%= urlPrefix %>/AdvProcSetting/upload',{method:'POST',credentials:'same-origin',body:f}).then(function(r){s.textContent=r.status==200?'Done':'Failed ('+r.status+')'})}
</script>
</asp:Content>
