<%@ Page Title="User License Feature Limits" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="UserLicenseFeatureLimits.aspx.cs" Inherits="DraroTra.ARWebServer.Licensing.UserLicenseFeatureLimits" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>User License Feature Limits</h2>
<table id="list"></table>
<script>
apiList('<%= urlPrefix %>/License/AllUserFeatureLimits','list');
</script>
</asp:Content>
