<%@ Page Language="C#" %>
<%@ Register TagPrefix="fm" TagName="Report" Src="Report.ascx" %>
<html>
<body>
	<form id="ReportForm" runat="server">
		<fm:Report id="Report" runat="server" />
	</form>
</body>
</html>
