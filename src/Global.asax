<%@ Application Codebehind="Global.asax.cs" Inherits="galnevex.API.WebApiApplication" Language="C#" %>
