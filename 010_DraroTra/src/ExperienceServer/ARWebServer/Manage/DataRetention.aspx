<%@ Page Title="Data Retention" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="DataRetention.aspx.cs" Inherits="ExperienceServer.ARWebServer.Manage.DataRetention" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Data Retention</h2>
<table>
<tr><td>Uploaded files not processed</td><td><label><input type="radio" name="sourcefail0" value="delete" <%= unp0 %> /> Delete now</label> <label><input type="radio" name="sourcefail0" value="keepdays" <%= unp1 %> /> Delete after <input type="number" name="sourcefail0days" value="<%= unpd %>" /> days</label> <label><input type="radio" name="sourcefail0" value="keep" <%= unp2 %> /> Keep</label></td></tr>
<tr><td>Uploaded files, processing failed</td><td><label><input type="radio" name="sourcefail" value="delete" <%= upf0 %> /> Delete now</label> <label><input type="radio" name="sourcefail" value="keepdays" <%= upf1 %> /> Delete after <input type="number" name="sourcefaildays" value="<%= upfd %>" /> days</label> <label><input type="radio" name="sourcefail" value="keep" <%= upf2 %> /> Keep</label></td></tr>
<tr><td>Uploaded files, processing succeeded</td><td><label><input type="radio" name="sourcesuccess" value="delete" <%= ups0 %> /> Delete now</label> <label><input type="radio" name="sourcesuccess" value="keepdays" <%= ups1 %> /> Delete after <input type="number" name="sourcesuccessdays" value="<%= upsd %>" /> days</label> <label><input type="radio" name="sourcesuccess" value="keep" <%= ups2 %> /> Keep</label></td></tr>
<tr><td>Intermediate files</td><td><label><input type="radio" name="inter" value="delete" <%= pi0 %> /> Delete now</label> <label><input type="radio" name="inter" value="keepdays" <%= pi1 %> /> Delete after <input type="number" name="interdays" value="<%= pid %>" /> days</label> <label><input type="radio" name="inter" value="keep" <%= pi2 %> /> Keep</label></td></tr>
<tr><td>Logs, processing failed</td><td><label><input type="radio" name="logfail" value="delete" <%= plf0 %> /> Delete now</label> <label><input type="radio" name="logfail" value="keepdays" <%= plf1 %> /> Delete after <input type="number" name="logfaildays" value="<%= plfd %>" /> days</label> <label><input type="radio" name="logfail" value="keep" <%= plf2 %> /> Keep</label></td></tr>
<tr><td>Logs, processing succeeded</td><td><label><input type="radio" name="logsuccess" value="delete" <%= pls0 %> /> Delete now</label> <label><input type="radio" name="logsuccess" value="keepdays" <%= pls1 %> /> Delete after <input type="number" name="logsuccessdays" value="<%= plsd %>" /> days</label> <label><input type="radio" name="logsuccess" value="keep" <%= pls2 %> /> Keep</label></td></tr>
<tr><td>Excel metadata</td><td><label><input type="radio" name="metadataexcel" value="delete" <%= me0 %> /> Delete now</label> <label><input type="radio" name="metadataexcel" value="keepdays" <%= me1 %> /> Delete after <input type="number" name="metadataexceldays" value="<%= med %>" /> days</label> <label><input type="radio" name="metadataexcel" value="keep" <%= me2 %> /> Keep</label></td></tr>
<tr><td>Event log</td><td><label><input type="radio" name="eventlog" value="keepdays" <%= sel1 %> /> Delete after <input type="number" name="eventlogdays" value="<%= seld %>" /> days</label> <label><input type="radio" name="eventlog" value="keep" <%= sel2 %> /> Keep</label></td></tr>
</table>
<asp:Button runat="server" OnClick="Save_Click" Text="Save" />
<h3><%: tvpServiceString %></h3>
<p>Status: <span runat="server" id="TesServiceStatusSpan"></span>, runs as: <span runat="server" id="TesServiceRunAsSpan"></span></p>
<asp:LinkButton runat="server" ID="StartTes" CommandName="TesService" CommandArgument="start" OnCommand="WinService_Command" Text="Start" />
<asp:LinkButton runat="server" ID="PauseTes" CommandName="TesService" CommandArgument="pause" OnCommand="WinService_Command" Text="Pause" />
<asp:LinkButton runat="server" ID="StopTes" CommandName="TesService" CommandArgument="stop" OnCommand="WinService_Command" Text="Stop" />
<asp:LinkButton runat="server" ID="KillTes" CommandName="TesService" CommandArgument="kill" OnCommand="WinService_Command" Text="Kill" />
<asp:Label runat="server" ID="TesErrorLabel" />
</asp:Content>
