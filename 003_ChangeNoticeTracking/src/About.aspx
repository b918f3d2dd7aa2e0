<%@ Page Title="About" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="About.aspx.cs" Inherits="ChangeNoticeTracking.About" %>
<asp:Content ID="HeaderContent" ContentPlaceHolderID="HeadContent" runat="server" />
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>About</h2>
    <p>Change Notice Tracking: create change notices and route them through the welraLia workflow for approval.</p>
</asp:Content>
