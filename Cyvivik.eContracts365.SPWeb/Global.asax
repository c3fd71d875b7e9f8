<%@ Application Codebehind="Global.asax.cs" Inherits="Cyvivik.eContracts365.SPWeb.MvcApplication" Language="C#" %>
