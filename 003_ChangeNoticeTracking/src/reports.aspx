<%@ Page Title="Open Tasks" Language="C#" MasterPageFile="~/Site.Master" AutoEventWireup="true" CodeBehind="reports.aspx.cs" Inherits="ChangeNoticeTracking.reports" %>
<asp:Content ID="HeaderContent" ContentPlaceHolderID="HeadContent" runat="server" />
<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Open Tasks</h2>
    <%-- deRuntime.getOpenTasks returns its column names in upper case. --%>
    <asp:GridView ID="gdvTasks" runat="server" EmptyDataText="No open tasks.">
        <Columns>
            <asp:HyperLinkField Text="View" DataNavigateUrlFields="DETASKID" DataNavigateUrlFormatString="viewTask.aspx?taskID={0}" />
        </Columns>
    </asp:GridView>
</asp:Content>
