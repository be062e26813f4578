<%@ Page Language="C#" Inherits="_Default" ContentType="text/html; charset=utf-8" %>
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
<asp:Label ID="LabelUsername" runat="server" /> <asp:TextBox ID="TextBoxUsername" runat="server" />
<asp:Label ID="LabelPwd" runat="server" /> <asp:TextBox ID="TextBoxPwd" TextMode="Password" runat="server" />
<asp:Button ID="ButtonLog" runat="server" OnClick="ButtonLog_Click" />
<p><asp:Label ID="LabelError" runat="server" /></p>
<p><a href="UpdateProfile.aspx"><%= m_sUpdateProfileText %></a> <a href="ForgotPassword.aspx"><%= m_sForgotPasswordText %></a> <a href="Archive.aspx"><%= m_sVideoArchive %></a></p>
<input type="button" id="ConnectCam" style="display:<%= m_sConnectStyle %>" value="<%= m_sConnectButtonText %>" />
<h2><%= m_sMainLabel %></h2>
<asp:HiddenField ID="SID" runat="server" />
</form>
</body>
</html>
