<%@ Application Codebehind="Global.asax.cs" Inherits="BaseProjectAPI.WebApiApplication" Language="C#" %>
