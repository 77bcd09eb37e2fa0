<%@ Page Title="Database" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Database.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Database" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Database</h2>
<% if (isSqliteDb) { %><p>SQLite backups: <%: SqliteBackupDir %><br />Update scripts: <%: SqliteUpdateDir %></p>
<% } else { %><p>SQL Server <%: mssqlServerName %>, database <%: mssqlDatabaseName %><br />Backup location on the server: <%: blmssql %><br />Backups: <%: bldd %><br />Update scripts: <%: usl %></p><% } %>
<h3>Issues</h3>
<asp:Label runat="server" ID="Issues1" />
<asp:Label runat="server" ID="Issues2" />
<% if (isAzureSql) { %><p><asp:CheckBox runat="server" ID="ConfirmAzureBackup_CB" Text="I have a backup of the Azure SQL database (skip the backup)" /></p><% } %>
<asp:LinkButton runat="server" ID="UpdateDatabaseBtn" OnClick="UpdateDatabaseBtn_Click" Text="Update database" />
<div runat="server" id="MssqlUpdateSuccessDiv" visible="false"><asp:Label runat="server" ID="MssqlUpdateSuccessText" /></div>
<div runat="server" id="MssqlUpdateAlertDiv" visible="false"><asp:Label runat="server" ID="MssqlUpdateAlertText" /></div>
<h3>Tables</h3>
<asp:Label runat="server" ID="CompareTableSql" />
</asp:Content>
