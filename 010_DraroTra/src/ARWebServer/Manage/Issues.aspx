<%@ Page Title="Issues" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Issues.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Issues" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Issues</h2>
<p><%= IssueCount %> issue(s)</p>
<asp:Table runat="server" ID="IssueTable"><asp:TableHeaderRow><asp:TableHeaderCell>Name</asp:TableHeaderCell><asp:TableHeaderCell>Description</asp:TableHeaderCell><asp:TableHeaderCell>Repercussions</asp:TableHeaderCell><asp:TableHeaderCell>Resolution</asp:TableHeaderCell></asp:TableHeaderRow></asp:Table>
<asp:LinkButton runat="server" OnClick="CheckIssues_Click" Text="Check again" />
</asp:Content>
