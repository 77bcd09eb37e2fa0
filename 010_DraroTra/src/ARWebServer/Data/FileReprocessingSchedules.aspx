<%@ Page Title="File Reprocessing Schedules" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="FileReprocessingSchedules.aspx.cs" Inherits="DraroTra.ARWebServer.Data.FileReprocessingSchedules" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>File Reprocessing Schedules</h2>
<div id="sched">
<p>Model id <input name="ModelId" /> Start <input type="date" name="StartDate" /> End <input type="date" name="EndDate" /> <label><input type="checkbox" name="Enabled" checked="checked" /> Enabled</label></p>
<p>Period <input name="WeeklySchedule_Period_0" /> Days <input name="WeeklySchedule_Days_0" /> Times <input name="WeeklySchedule_Times_0" /></p>
<button type="button" onclick="addSchedule()">Add schedule</button> <span id="status"></span>
</div>
<script>
var page={DefaultNewSubscriptionRow:<%= string.IsNullOrEmpty(DefaultNewSubscriptionRow) ? "null" : DefaultNewSubscriptionRow %>,DefaultDurationDays:<%= DefaultDurationDays %>};

var q=function(n){return document.querySelector('#sched [name='+n+']')},d=new Date();q('StartDate').valueAsDate=d;d.setDate(d.getDate()+page.DefaultDurationDays);q('EndDate').valueAsDate=d;
if(page.DefaultNewSubscriptionRow){q('WeeklySchedule_Period_0').value=page.DefaultNewSubscriptionRow.Period;q('WeeklySchedule_Days_0').value=page.DefaultNewSubscriptionRow.Days;q('WeeklySchedule_Times_0').value=page.DefaultNewSubscriptionRow.Times;}
function addSchedule(){var b=new URLSearchParams();document.querySelectorAll('#sched [name]').forEach(function(e){b.append(e.name,e.type=='checkbox'?e.checked:e.value)});
fetch('<%= urlPrefix %>/FileReprocessingSchedules',{method:'POST',credentials:'same-origin',body:b}).then(function(r){document.getElementById('status').textContent=r.ok?'Added':'Failed ('+r.status+')'})}
</script>
</asp:Content>
