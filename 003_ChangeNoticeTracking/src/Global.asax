<%@ Application Codebehind="Global.asax.cs" Inherits="ChangeNoticeTracking.Global" Language="C#" %>
