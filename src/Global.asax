<%@ Application Codebehind="Global.asax.cs" Inherits="CQL.WebApiApplication" Language="C#" %>
