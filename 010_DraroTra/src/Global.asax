<%@ Application Codebehind="Global.asax.cs" Inherits="DraroTra.Global" Language="C#" %>
