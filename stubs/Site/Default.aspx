<%@ Page Language="C#" AutoEventWireup="false" Inherits="DotNetNuke.Site.DefaultPage" %>
<%-- Stand-in for DotNetNuke: the site's page (Default.aspx?tabid=N), showing the page's module through the maker's analyzing framework. --%>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>My Website</title>
    <asp:PlaceHolder ID="ClientResourceIncludes" runat="server" />
</head>
<body>
    <asp:PlaceHolder ID="ContentPane" runat="server" />
</body>
</html>
