<%@ Page Title="New Change Notice" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="NewCN.aspx.cs" Inherits="ChangeNoticeTracking.NewCN" %>
<asp:Content ID="HeaderContent" ContentPlaceHolderID="HeadContent" runat="server" />
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>New Change Notice</h2>
    <table>
        <tr><td>Name:</td><td><asp:TextBox ID="txtName" runat="server" /></td></tr>
        <tr><td>Description:</td><td><asp:TextBox ID="txtDesc" runat="server" TextMode="MultiLine" Rows="5" Columns="40" /></td></tr>
        <tr><td>Status:</td><td><asp:Label ID="lblCNStatus" runat="server" Text="New" /></td></tr>
        <tr><td>Created on:</td><td><asp:Label ID="lblCreatedOn" runat="server" /></td></tr>
        <tr><td>Created by:</td><td><asp:Label ID="lblCreatedBy" runat="server" /></td></tr>
    </table>
    <asp:Button ID="btnCreateCN" runat="server" Text="Create" OnClick="btnCreateCN_Click" />
    <p><asp:Label ID="lblStatus" runat="server" /></p>
</asp:Content>
