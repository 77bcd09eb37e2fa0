<%@ Page Title="Migrate SQLite Database" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="MigrateSqliteDatabase.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.MigrateSqliteDatabase" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Migrate SQLite Database</h2>
<p>Data directory: <%: dataDir %><br />Backup location on the SQL Server: <%: blmssql %><br />SQLite backups: <%: blsqlite %><br />Backups: <%: bldd %><br />Update scripts: <%: usl %></p>
<asp:Label runat="server" ID="MigrateSqliteText" />
<p>SQLite database: <asp:DropDownList runat="server" ID="SqliteLocationDropdown_DD" /></p>
<p><asp:CheckBox runat="server" ID="BackupTheMssqlDb_CB" Checked="true" Text="Back up the SQL Server database first" /><br />
<asp:CheckBox runat="server" ID="RequireMssqlBackupOk_CB" Checked="true" Text="Stop if the backup fails" /><br />
<asp:CheckBox runat="server" ID="SaveMssqlImportSql_CB" Text="Save the import SQL" /><br />
<asp:CheckBox runat="server" ID="KeepCurrentUser_CB" Checked="true" Text="Keep the current user" /></p>
<asp:LinkButton runat="server" ID="MigrateButton" CommandName="MigrateSqlite" CommandArgument="migrate" OnCommand="Test_Command" Text="Migrate" />
<div runat="server" id="MssqlUpdateSuccessDiv" visible="false"><asp:Label runat="server" ID="MssqlUpdateSuccessText" /></div>
<div runat="server" id="MssqlUpdateAlertDiv" visible="false"><asp:Label runat="server" ID="MssqlUpdateAlertText" /></div>
<div runat="server" id="ExceptionResponseDiv"></div>
</asp:Content>
