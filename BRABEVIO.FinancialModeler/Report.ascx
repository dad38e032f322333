<%@ Control Language="C#" AutoEventWireup="false" Inherits="BRABEVIO.FinancialModeler.Report" %>
<input type="hidden" id="newRates" runat="server" />
<input type="hidden" id="accountLength" runat="server" />
<input type="hidden" id="orderBy" runat="server" />
<input type="hidden" id="startDate" runat="server" />
<input type="hidden" id="endDate" runat="server" />
<div id="ParametersPanel" runat="server">Choose the rates, accounts and dates of the report.</div>
<asp:Table id="ReportTable" runat="server">
	<asp:TableRow><asp:TableCell id="SheetName" runat="server" ColumnSpan="5" /></asp:TableRow>
	<asp:TableRow><asp:TableCell id="AccountRange" runat="server" ColumnSpan="5" /></asp:TableRow>
	<asp:TableRow><asp:TableCell id="DateRange" runat="server" ColumnSpan="5" /></asp:TableRow>
	<asp:TableRow id="HeaderRow" runat="server">
		<asp:TableHeaderCell />
		<asp:TableHeaderCell />
		<asp:TableHeaderCell Text="Resource Units" />
		<asp:TableHeaderCell Text="Actual Charge" />
		<asp:TableHeaderCell Text="Adjusted Charge" />
	</asp:TableRow>
</asp:Table>
