<%@ Page Title="CAD Vendor Software" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="CadVendorSoftware.aspx.cs" Inherits="DraroTra.ARWebServer.Manage.CadVendorSoftware" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
<h2>CAD Vendor Software</h2>
<h3>CATIA V5</h3><asp:BulletedList runat="server" ID="CATIAV5List" />
<h3>NX</h3><asp:BulletedList runat="server" ID="NXList" />
<h3>Creo</h3><asp:BulletedList runat="server" ID="CreoList" />
<h3>SolidWorks</h3><asp:BulletedList runat="server" ID="SolidWorksList" />
<h3>Inventor</h3><asp:BulletedList runat="server" ID="InventorList" />
</asp:Content>
