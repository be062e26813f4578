<%@ Page Language="C#" Inherits="ViewGroupUMS" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%: m_sOperator %> / <%: m_sGroup %></title></head>
<body>
<form id="form1" runat="server">
<h1><%: m_sOperator %> / <%: m_sGroup %></h1>
<table>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName1 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias1 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName2 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias2 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName3 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias3 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName4 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias4 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName5 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias5 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName6 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias6 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName7 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias7 %>///SID:<%: m_sSID %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName8 %></td><td>ums://<%: m_sProtocol %>:<%: m_sIP %>:<%: m_sPort %>/<%: m_sAlias8 %>///SID:<%: m_sSID %></td></tr>
</table>
</form>
</body>
</html>
