<%@ Page Language="C#" Inherits="Admin" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%= m_sTitle %></title>
<script type="text/javascript">function OnLanguageChange() { document.forms[0].submit(); return true; }</script>
</head>
<body>
<form id="form1" runat="server">
<h1><%= m_sTitle %></h1>
<p id="org"><%= m_sOrgName %></p>
<p><%= m_sLanguageText %>: <asp:DropDownList ID="DropDownListlanguage" runat="server" /></p>
<p id="user"><%= m_sUsername %></p>
<asp:Button ID="ButtonLog" runat="server" OnClick="ButtonLog_Click" />
<p><a href="UpdateProfile.aspx"><%= m_sUpdateProfileText %></a> <asp:HyperLink ID="HyperLinkRegUsers" runat="server" /></p>
</form>
</body>
</html>
