<%@ Page Title="Manage account" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Manage.aspx.cs" Inherits="DraroTra.Account.Manage" %>
<%@ Import Namespace="Microsoft.AspNet.Identity" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Manage account</h2>
<asp:PlaceHolder runat="server" ID="successMessage" Visible="false"><p><%: SuccessMessage %></p></asp:PlaceHolder>
<p><asp:Image runat="server" ID="avatarimage" AlternateText="" /></p>
<div id="profile">
<p>Name <input name="ContactName" value="<%= ContactName %>" /></p>
<% if (!SegregateUsersByCompany) { %><p>Company <input name="CompanyName" value="<%= CompanyName %>" /></p><% } %>
<p>Department <input name="Department" value="<%= Department %>" /></p>
<p>Country: <%= Country %></p>
<input type="hidden" name="Avatar" value="<%= Avatar %>" />
<%= AvatarChoicesHtml %>
<p>3D avatar colour <select name="Avatar3DColour"><%= Avatar3DColourChoicesHtml %></select></p>
<%= Avatar3DHtml %>
<button type="button" onclick="saveProfile()">Save</button> <span id="status"></span>
</div>
<script>
document.querySelector('[name=Avatar3DColour]').value='<%= HttpUtility.JavaScriptStringEncode(Avatar3DColour) %>';
function saveProfile(){var b=new URLSearchParams();document.querySelectorAll('#profile [name]').forEach(function(e){if(e.type!='radio'||e.checked)b.append(e.name,e.value)});
fetch('<%= urlPrefix %>/UserData/<%= HttpUtility.UrlEncode(User.Identity.GetUserId()) %>/EditUserProfile',{method:'POST',credentials:'same-origin',body:b}).then(function(r){document.getElementById('status').textContent=r.ok?'Saved':'Failed ('+r.status+')'})}
</script>
<% if (showTcInfo) { %><p>Teamcenter: <%= tcAccess ? "access" : "no access" %>, user id <%: tcUserId %></p><% } %>
<h3>Roles</h3>
<asp:Table runat="server" ID="roleTable" />
<h3>Security</h3>
<p>Password: <asp:HyperLink runat="server" ID="ChangePassword" NavigateUrl="~/Account/ManagePassword" Text="Change" Visible="false" /><asp:HyperLink runat="server" ID="CreatePassword" NavigateUrl="~/Account/ManagePassword" Text="Create" Visible="false" /></p>
<p>External logins: <%= LoginsCount %> <a href="<%= urlPrefix %>/Account/ManageLogins">Manage</a></p>
<p>Phone number: <% if (HasPhoneNumber) { %><a href="<%= urlPrefix %>/Account/AddPhoneNumber">Add</a><% } else { %><asp:LinkButton runat="server" OnClick="RemovePhone_Click" Text="Remove" /><% } %></p>
<p>Two-factor authentication: <% if (TwoFactorEnabled) { %>enabled <asp:LinkButton runat="server" OnClick="TwoFactorDisable_Click" Text="Disable" /><% } else { %>disabled <asp:LinkButton runat="server" OnClick="TwoFactorEnable_Click" Text="Enable" /> <a href="<%= urlPrefix %>/Account/EnableAuthenticator">Authenticator app</a><% } %></p>
</asp:Content>
