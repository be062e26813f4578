<%@ Page Language="C#" Inherits="ViewFlash" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title>Flash Player</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelCam" runat="server" /></h1>
<p><a id="player" class="<%: m_sPlayerStyle %>" data-buffer="<%: m_nBufferLen %>" href="<%: m_sPlayerLink %>"><%: m_sPlayerLink %></a></p>
</form>
</body>
</html>
