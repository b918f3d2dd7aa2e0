<%@ Page Title="Task" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="viewTask.aspx.cs" Inherits="ChangeNoticeTracking.viewTask" %>
<asp:Content ID="HeaderContent" ContentPlaceHolderID="HeadContent" runat="server" />
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Task</h2>
    <table>
        <tr><td>Task:</td><td><asp:Label ID="lblName" runat="server" /></td></tr>
        <tr><td>Details:</td><td><asp:Label ID="lblDesc" runat="server" /></td></tr>
        <tr><td>Due:</td><td><asp:Label ID="lblExpDate" runat="server" /></td></tr>
    </table>
    <h2>Change Notice</h2>
    <table>
        <tr><td>Number:</td><td><asp:Label ID="lblCNNumber" runat="server" /></td></tr>
        <tr><td>Name:</td><td><asp:Label ID="lblCNName" runat="server" /></td></tr>
        <tr><td>Description:</td><td><asp:Label ID="lblCNDesc" runat="server" /></td></tr>
        <tr><td>Status:</td><td><asp:Label ID="lblCNStatus" runat="server" /></td></tr>
        <tr><td>Created on:</td><td><asp:Label ID="lblCNCreatedOn" runat="server" /></td></tr>
        <tr><td>Created by:</td><td><asp:Label ID="lblCNCreatedBy" runat="server" /></td></tr>
    </table>
    <asp:Button ID="btnApproveCN" runat="server" Text="Approve" OnClick="btnApproveCN_Click" />
    <asp:Button ID="btnRejectCN" runat="server" Text="Reject" OnClick="btnRejectCN_Click" />
    <p><asp:Label ID="lblStatus" runat="server" /></p>
</asp:Content>
