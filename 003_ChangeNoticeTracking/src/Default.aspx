<%@ Page Title="Change Notices" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="ChangeNoticeTracking._Default" %>
<asp:Content ID="HeaderContent" ContentPlaceHolderID="HeadContent" runat="server" />
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Change Notices</h2>
    <asp:GridView ID="gdvCns" runat="server" EmptyDataText="No change notices yet." />
</asp:Content>
