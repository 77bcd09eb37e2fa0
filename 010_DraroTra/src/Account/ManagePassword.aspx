<%@ Page Title="Password" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="ManagePassword.aspx.cs" Inherits="DraroTra.Account.ManagePassword" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Password</h2>
<asp:Panel runat="server" ID="ExpiredPasswordDiv" Visible="false"><p>Your password has expired. Please choose a new one.</p></asp:Panel>
<asp:ValidationSummary runat="server" ShowModelStateErrors="true" EnableClientScript="false" />
<asp:PlaceHolder runat="server" ID="setPassword" Visible="false">
<p>Password <asp:TextBox runat="server" ID="password" TextMode="Password" /></p>
<p>Confirm password <asp:TextBox runat="server" ID="confirmPassword" TextMode="Password" /> <asp:CompareValidator runat="server" ControlToValidate="confirmPassword" ControlToCompare="password" EnableClientScript="false" Display="Dynamic" ValidationGroup="SetPassword" ErrorMessage="The passwords do not match." /></p>
<asp:Button runat="server" OnClick="SetPassword_Click" ValidationGroup="SetPassword" Text="Set password" />
</asp:PlaceHolder>
<asp:PlaceHolder runat="server" ID="changePasswordHolder" Visible="false">
<p><asp:Label runat="server" ID="CurrentPasswordLabel" AssociatedControlID="CurrentPassword">Current password</asp:Label> <asp:TextBox runat="server" ID="CurrentPassword" TextMode="Password" /></p>
<p><asp:Label runat="server" ID="NewPasswordLabel" AssociatedControlID="NewPassword">New password</asp:Label> <asp:TextBox runat="server" ID="NewPassword" TextMode="Password" /></p>
<p><asp:Label runat="server" ID="ConfirmNewPasswordLabel" AssociatedControlID="ConfirmNewPassword">Confirm new password</asp:Label> <asp:TextBox runat="server" ID="ConfirmNewPassword" TextMode="Password" /> <asp:CompareValidator runat="server" ControlToValidate="ConfirmNewPassword" ControlToCompare="NewPassword" EnableClientScript="false" Display="Dynamic" ValidationGroup="ChangePassword" ErrorMessage="The passwords do not match." /></p>
<asp:Button runat="server" OnClick="ChangePassword_Click" ValidationGroup="ChangePassword" Text="Change password" />
</asp:PlaceHolder>
</asp:Content>
