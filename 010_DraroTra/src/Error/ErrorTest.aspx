<%@ Page Title="Error Test" Language="C#" AutoEventWireup="true" CodeBehind="ErrorTest.aspx.cs" Inherits="DraroTra.Error.ErrorTest" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body><form id="form1" runat="server"></form></body>
</html>
