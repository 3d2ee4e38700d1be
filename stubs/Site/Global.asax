<%@ Application Language="C#" Inherits="DotNetNuke.Site.Global" %>
