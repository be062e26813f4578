<%@ Page Language="C#" Inherits="ForgotPassword" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%= m_sTitle %></title></head>
<body>
<form id="form1" runat="server">
<h1><%= m_sTitle %></h1>
<p><asp:Label ID="LabelText" runat="server" /></p>
<p><asp:Label ID="LabelUsername" runat="server" /> <asp:TextBox ID="TextBoxUsername" runat="server" /></p>
<p><asp:Label ID="LabelSeqQuestion" runat="server" /> <asp:DropDownList ID="DropDownListSeqQuestions" runat="server" /></p>
<p><asp:Label ID="LabelSeqAnswer" runat="server" /> <asp:TextBox ID="TextBoxSeqAnswer" runat="server" /></p>
<asp:Button ID="ButtonGo" Text="OK" runat="server" OnClick="ButtonGo_Click" />
<p><asp:Label ID="LabelYourPassword" Visible="false" runat="server" /> <asp:TextBox ID="TextBoxPWD" Visible="false" ReadOnly="true" runat="server" /></p>
<p><asp:Label ID="LabelError" runat="server" /></p>
</form>
</body>
</html>
