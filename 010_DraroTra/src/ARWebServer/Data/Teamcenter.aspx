<%@ Page Title="Teamcenter" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Teamcenter.aspx.cs" Inherits="DraroTra.ARWebServer.Data.Teamcenter" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Teamcenter</h2>
<p>Teamcenter user: <%: TcUserId %>, site: <a href="<%: TcSiteUrl %>"><%: TcSiteUrl %></a></p>
<div runat="server" id="uploadPanel">
<div><%= UploadDesinationMarkup %></div>
<div><%= FileProcessingMarkup %></div>
<div><%= ImportSubscribeMarkup %></div>
</div>
<table id="list"></table>
<script>
var page={UserTeamcenterRootTreeUrl:"<%= HttpUtility.JavaScriptStringEncode(UserTeamcenterRootTreeUrl) %>",DefaultNewSubscriptionRow:<%= string.IsNullOrEmpty(DefaultNewSubscriptionRow) ? "null" : DefaultNewSubscriptionRow %>,DefaultDurationDays:<%= DefaultDurationDays %>,jsTreeData_Common:<%= jsTreeData_Common ?? "null" %>
,jsTreeData_User:<%= jsTreeData_User ?? "null" %>,jsTreeData_Projects:<%= jsTreeData_Projects ?? "null" %>,jsTreeData_OtherUsers:<%= jsTreeData_OtherUsers ?? "null" %>,UseAjaxForTreeLoad:<%= UseAjaxForTreeLoad ? "true" : "false" %>
,TcMultiSite:<%= TcMultiSite ? "true" : "false" %>,enableSubFolders:<%= enableSubFolders ? "true" : "false" %>,isTcAdmin:<%= isTcAdmin ? "true" : "false" %>};
if(window.jQuery){<%= UploadDesinationMarkupScript %>
<%= FileProcessingMarkupScript %>
<%= ImportSubscribeMarkupScript %>}
if(page.UserTeamcenterRootTreeUrl)apiList(page.UserTeamcenterRootTreeUrl,'list');
</script>
</asp:Content>
