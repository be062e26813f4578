<%@ Page Language="C#" Inherits="ViewUMS" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title>Unreal Player</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelCam" runat="server" /></h1>
<p id="player">ums://<%= m_sProtocol %>:<%= m_sIP %>/<%= m_sAlias %><%= m_sFile %><%= m_sSID %></p>
</form>
</body>
</html>
