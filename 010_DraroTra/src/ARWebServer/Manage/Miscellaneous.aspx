<%@ Page Title="Miscellaneous Settings" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Miscellaneous.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.Miscellaneous" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>Miscellaneous Settings</h2>
<asp:Label runat="server" ID="DbUpdateErrorLabel" />
<h3>Models</h3>
<asp:LinkButton runat="server" ID="CheckForModels" CommandName="model" CommandArgument="update" OnCommand="DatabaseUpdate_Command" Text="Register models, experiences and scenes missing from the database" />
<asp:LinkButton runat="server" ID="LinkButton4" CommandName="model" CommandArgument="deletenodb" OnCommand="DatabaseUpdate_Command" Text="Delete models missing from the database" />
<asp:LinkButton runat="server" ID="LinkButton5" CommandName="model" CommandArgument="deletenodata" OnCommand="DatabaseUpdate_Command" Text="Delete models with no data" />
<asp:LinkButton runat="server" ID="LinkButton2" CommandName="regeneratethumbnails" CommandArgument="bin" OnCommand="DatabaseUpdate_Command" Text="Regenerate thumbnails" />
<asp:LinkButton runat="server" ID="LinkButton1" CommandName="fixmodelids" CommandArgument="fix" OnCommand="DatabaseUpdate_Command" Text="Fix model ids" />
<asp:LinkButton runat="server" ID="TidyUploadChunks" CommandName="uploadchunk" CommandArgument="tidy" OnCommand="DatabaseUpdate_Command" Text="Tidy partial uploads" />
<asp:LinkButton runat="server" ID="DedupeFolderContent" CommandName="foldercontent" CommandArgument="onefolderonly" OnCommand="DatabaseUpdate_Command" Text="Keep content in one folder only" />
<asp:LinkButton runat="server" ID="MoveModelToPropertyProject" CommandName="project" CommandArgument="movefromproperties" OnCommand="DatabaseUpdate_Command" Text="Create projects from model properties" />
<asp:LinkButton runat="server" ID="MakeDbEntriesForAddOutput" CommandName="addoutput" CommandArgument="makedbentries" OnCommand="DatabaseUpdate_Command" Text="Register additional outputs" />
<asp:LinkButton runat="server" ID="UpdateDbFileData" CommandName="updatefileinfo" CommandArgument="sizedate" OnCommand="DatabaseUpdate_Command" Text="Update file sizes and dates" />
<asp:LinkButton runat="server" ID="DedupeFileConv" CommandName="dedupefileconvhist" CommandArgument="merge" OnCommand="DatabaseUpdate_Command" Text="Merge duplicate conversion records" />
<h3>Default layouts</h3>
<p>Factory layout: <asp:DropDownList runat="server" ID="DefaultFactoryLayoutExp" /> <asp:LinkButton runat="server" ID="ApplyDefaultFactoryLayoutOpts" CommandName="defaultfactorylayout" CommandArgument="set" OnCommand="DatabaseUpdate_Command" Text="Apply" /></p>
<p>Design review: <asp:DropDownList runat="server" ID="DefaultDesignReviewExp" /> <asp:LinkButton runat="server" ID="ApplyDefaultDesignReviewOpts" CommandName="defaultdesignreview" CommandArgument="set" OnCommand="DatabaseUpdate_Command" Text="Apply" /></p>
<p>Guides: <asp:DropDownList runat="server" ID="DefaultLayoutExpForGuides" /> <asp:LinkButton runat="server" ID="ApplyDefaultLayoutOptsForGuides" CommandName="defaultlayoutforguides" CommandArgument="set" OnCommand="DatabaseUpdate_Command" Text="Apply" /></p>
<h3>External server processing</h3>
<p><asp:RadioButton runat="server" ID="espModeRadios1" GroupName="espMode" Text="Off" /> <asp:RadioButton runat="server" ID="espModeRadios2" GroupName="espMode" Text="Front end" /> <asp:RadioButton runat="server" ID="espModeRadios3" GroupName="espMode" Text="Back end" /> <asp:LinkButton runat="server" ID="UpdateExtServMode" CommandName="setextservermode" CommandArgument="set" OnCommand="DatabaseUpdate_Command" Text="Set" /></p>
<h3>Company logo</h3>
<p><img src="<%= urlPrefix %>/UserData/CompanyLogo<%= logoRefreshStr %>" alt="" height="40" /> <asp:FileUpload runat="server" ID="setlogoinput" /> <button type="button" onclick="send('setlogoinput','/UserData/CompanyLogo')">Upload</button></p>
<h3>ICEM material database</h3>
<p><asp:FileUpload runat="server" ID="seticeminput" /> <button type="button" onclick="send('seticeminput','/UserData/databaseicem')">Upload</button></p>
<script>
function send(id,u){var f=new FormData(),i=document.querySelector('input[id$='+id+']');f.append('file',i.files[0]);
fetch('<%= urlPrefix %>'+u,{method:'POST',credentials:'same-origin',body:f}).then(function(){location.reload()})}
</script>
</asp:Content>
