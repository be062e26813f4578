<%@ Page Language="C#" Inherits="ViewGroupFlash" ContentType="text/html; charset=utf-8" %>
<!DOCTYPE html>
<html>
<head><title><%: m_sOperator %> / <%: m_sGroup %></title></head>
<body>
<form id="form1" runat="server">
<h1><%: m_sOperator %> / <%: m_sGroup %></h1>
<table class="<%: m_sPlayerStyle %>" data-buffer="<%: m_nBufferLen %>">
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName1 %></td><td><%: m_sPlayerLink1 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName2 %></td><td><%: m_sPlayerLink2 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName3 %></td><td><%: m_sPlayerLink3 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName4 %></td><td><%: m_sPlayerLink4 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName5 %></td><td><%: m_sPlayerLink5 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName6 %></td><td><%: m_sPlayerLink6 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName7 %></td><td><%: m_sPlayerLink7 %></td></tr>
<tr><td class="cam" style="width:<%: m_sWidth %>px;height:<%: m_sHeight %>px"><%: m_sName8 %></td><td><%: m_sPlayerLink8 %></td></tr>
</table>
</form>
</body>
</html>
