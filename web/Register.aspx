<%@ Page Language="C#" Inherits="Register" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%= m_sTitle %></title></head>
<body>
<form id="form1" runat="server">
<h1><%= m_sTitle %></h1>
<p><asp:Label ID="LabelText" runat="server" /></p>
<p><asp:Label ID="LabelUsername" runat="server" /> <asp:TextBox ID="TextBoxUsername" runat="server" /></p>
<p><asp:Label ID="LabelPWD" runat="server" /> <asp:TextBox ID="TextBoxPWD" TextMode="Password" runat="server" /></p>
<p><asp:Label ID="LabelConfPWD" runat="server" /> <asp:TextBox ID="TextBoxConfPWD" TextMode="Password" runat="server" /></p>
<p><asp:Label ID="LabelFirstName" runat="server" /> <asp:TextBox ID="TextBoxFirstName" runat="server" /></p>
<p><asp:Label ID="LabelLastName" runat="server" /> <asp:TextBox ID="TextBoxLastName" runat="server" /></p>
<p><asp:Label ID="LabelEMail" runat="server" /> <asp:TextBox ID="TextBoxEmail" runat="server" /></p>
<p><asp:Label ID="LabelSeqQuestion" runat="server" /> <asp:DropDownList ID="DropDownListSeqQuestions" runat="server" /></p>
<p><asp:Label ID="LabelSeqAnswer" runat="server" /> <asp:TextBox ID="TextBoxSeqAnswer" runat="server" /></p>
<p><asp:Label ID="LabelRights" runat="server" /></p>
<p><asp:CheckBox ID="CheckBoxView" runat="server" /> <asp:CheckBox ID="CheckBoxConnect" runat="server" /></p>
<p><asp:RadioButton ID="RadioButtonOpNoRec" GroupName="OpRights" runat="server" /> <asp:RadioButton ID="RadioButtonOpRec" GroupName="OpRights" runat="server" /></p>
<p><asp:Label ID="LabelOptFields" runat="server" /></p>
<p><asp:Label ID="LabelOrgName" runat="server" /> <asp:TextBox ID="TextBoxOrgName" runat="server" /></p>
<p><asp:Label ID="LabelUserInfo" runat="server" /> <asp:TextBox ID="TextBoxUserInfo" runat="server" /></p>
<p><asp:Label ID="LabelURL" runat="server" /> <asp:TextBox ID="TextBoxURL" runat="server" /></p>
<p><asp:Label ID="LabelChangeInfo" runat="server" /></p>
<asp:Button ID="ButtonRegister" runat="server" OnClick="ButtonRegister_Click" />
<p><asp:Label ID="LabelError" runat="server" /></p>
<p id="success"><%= m_sSuccess %></p>
</form>
</body>
</html>
