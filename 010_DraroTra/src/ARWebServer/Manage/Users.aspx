<%@ Page Title="Manage Users" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Users.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Users" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Manage Users</h2>
<select id="countryHtml"><%= countryHtml %></select>
<table id="list"></table>
<script>
var page={canSetPasswords:<%= canSetPasswords ? "true" : "false" %>,teamcenterEnabled:<%= teamcenterEnabled ? "true" : "false" %>,SmtpAvailable:<%= SmtpAvailable ? "true" : "false" %>,SegregateUsersByCompany:<%= SegregateUsersByCompany ? "true" : "false" %>
};
apiList('<%= urlPrefix %>/UserData/All','list');
</script>
</asp:Content>
