<%@ WebService Language="C#" CodeBehind="AttendanceHandler.asmx.cs" Class="AttendanceHandlerService.AttendanceHandler" %>
