<%@ Page Language="C#" Inherits="UpdateProfile" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%= m_sTitle %></title></head>
<body>
<form id="form1" runat="server">
<h1><%= m_sTitle %></h1>
<p><asp:RadioButton ID="RadioButtonProfile" GroupName="What" Checked="true" runat="server" /></p>
<p><asp:Label ID="LabelFirstName" runat="server" /> <asp:TextBox ID="TextBoxFirstName" runat="server" /></p>
<p><asp:Label ID="LabelLastName" runat="server" /> <asp:TextBox ID="TextBoxLastName" runat="server" /></p>
<p><asp:Label ID="LabelEMail" runat="server" /> <asp:TextBox ID="TextBoxEMail" runat="server" /></p>
<p><asp:Label ID="LabelSeqQuestion" runat="server" /> <asp:DropDownList ID="DropDownListSeqQuestions" runat="server" /></p>
<p><asp:Label ID="LabelSeqAnswer" runat="server" /> <asp:TextBox ID="TextBoxSeqAnswer" runat="server" /></p>
<p><asp:Label ID="LabelOptFields" runat="server" /></p>
<p><asp:Label ID="LabelOrgName" runat="server" /> <asp:TextBox ID="TextBoxOrgName" runat="server" /></p>
<p><asp:Label ID="LabelUserInfo" runat="server" /> <asp:TextBox ID="TextBoxUserInfo" runat="server" /></p>
<p><asp:Label ID="LabelURL" runat="server" /> <asp:TextBox ID="TextBoxURL" runat="server" /></p>
<p><asp:RadioButton ID="RadioButtonPWD" GroupName="What" runat="server" /></p>
<p><asp:Label ID="LabelOldPWD" runat="server" /> <asp:TextBox ID="TextBoxOldPWD" TextMode="Password" runat="server" /></p>
<p><asp:Label ID="LabelPWD" runat="server" /> <asp:TextBox ID="TextBoxPWD" TextMode="Password" runat="server" /></p>
<p><asp:Label ID="LabelConfPWD" runat="server" /> <asp:TextBox ID="TextBoxConfPWD" TextMode="Password" runat="server" /></p>
<asp:Button ID="ButtonUpdate" runat="server" OnClick="ButtonUpdate_Click" />
<p><asp:Label ID="LabelError" runat="server" /></p>
<p id="success"><%= m_sSuccess %></p>
</form>
</body>
</html>
