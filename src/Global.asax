<%@ Application Codebehind="Global.asax.cs" Inherits="Syncfusion.Server.IdentityProvider.MvcApplication" Language="C#" %>
