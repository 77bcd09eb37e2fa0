<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="OpenAuthProviders.ascx.cs" Inherits="DraroTra.Account.OpenAuthProviders" %>
<asp:ListView runat="server" ID="providerDetails" SelectMethod="GetProviderNames" ViewStateMode="Disabled">
<ItemTemplate><button type="submit" name="provider" value="<%# Container.DataItem %>">Log in with <%# Container.DataItem %></button></ItemTemplate>
</asp:ListView>
