<%@ Application Codebehind="Global.asax.cs" Inherits="E_Forms.MvcApplication" Language="C#" %>
