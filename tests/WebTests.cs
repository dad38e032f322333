/*
 * Drives the running service end to end. The constructor runs before each test and empties and
 * reseeds the database through Db. Most tests then send a SOAP envelope through Soap and read
 * result elements from the reply with Values or Value. The model tests read and write XML files
 * directly in the service's data folder, which ModelPath finds relative to the test output
 * directory. The report tests fetch the page, post its form back with the hidden state fields, and
 * parse the table rows out of the HTML with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace BRABEVIO.Tests
{
	/// <summary>
	/// The web service, called over SOAP as its client calls it, on the running program (start.sh).
	/// </summary>
	public class WebTests
	{
		/// <summary>
		/// The port comes from WEB_PORT, or 8080 if unset. The trailing slash lets page names be
		/// appended directly.
		/// </summary>
		public static readonly string Site = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEB_PORT") ?? "8080") + "/";
		/// <summary>
		/// Both the request elements and the result elements live in this namespace, and the
		/// SOAPAction header is built from it.
		/// </summary>
		const string Ns = "http://financialmodeler.example/FinancialModeler/";
		/// <summary>
		/// Read once per test run. The calendar rows are dated relative to it, so the period tests
		/// do not depend on the real calendar year.
		/// </summary>
		static readonly DateTime Today = DateTime.Today;

		public WebTests()
		{
			// Each table a test reads or changes is emptied, so changes made by UpdateRates or
			// AutoLogin tests never leak into later tests.
			foreach (string table in new[] { "BRABEVIOUser", "BRABEVIOUserGroup", "BRABEVIOUserToUserGroup", "BRABEVIOUserGroupAccountStructure", "BRABEVIOConfigAccountLevel", "cimsconfigoptions", "BRABEVIOCalendar", "BRABEVIORate", "BRABEVIOSummary", "BRABEVIOClient" })
			{
				Db.Execute("delete from " + table);
			}
			// 127641796 is the PJW hash of "secret".
			Db.Execute("insert into BRABEVIOUser values ('WEBTEST', 'Web Tester', @p0, 'DOMAIN\\webtest')", 127641796);
			// Group 1 ties WEBTEST to the 'Standard' account structure used by
			// GetAccountCodeStructure.
			Db.Execute("insert into BRABEVIOUserGroup values (1, 1, 9)");
			Db.Execute("insert into BRABEVIOUserToUserGroup values ('WEBTEST', 1)");
			Db.Execute("insert into BRABEVIOUserGroupAccountStructure values (1, 'Standard', 1)");
			// Level 2 is inserted before level 1, so the test for ordered levels would fail if the
			// service returned rows as stored.
			Db.Execute("insert into BRABEVIOConfigAccountLevel values ('Standard', 2, 3, 3, 'Department'), ('Standard', 1, 1, 2, 'Division')");
			Db.Execute("insert into cimsconfigoptions values ('IntranetAutoLogin', 'Y')");
			// Year 2 period 1 runs from 10 days ago to 20 days ahead, and year 2 period 2 ends 60
			// days ahead. Year 1 period 12 ended 10 days ago. Only period 2 ends more than a month
			// out.
			Db.Execute("insert into BRABEVIOCalendar values (2, 1, @p0, @p1), (2, 2, @p1, @p2), (1, 12, @p3, @p0)", Today.AddDays(-10), Today.AddDays(20), Today.AddDays(60), Today.AddDays(-40));
			// Only 'M' marks a per-thousand rate. WR1 appears in two rate tables, so listing every
			// rate yields it twice.
			Db.Execute("insert into BRABEVIORate values ('STANDARD', 'WR1', 'Bins', 2, 'M'), ('STANDARD', 'WR2', 'Waste', 3, null), ('OTHER', 'WR1', 'Bins', 5, null)");
			// All summary rows fall on 15 January 2026. Units 1000 at rate 2 per thousand gives
			// cost 2, and units 5 at rate 3 gives cost 15.
			Db.Execute("insert into BRABEVIOSummary values ('0101001', 'STANDARD', 'WR1', @p0, 2, 'M', 1000, 2), ('0101002', 'STANDARD', 'WR2', @p0, 3, null, 5, 15), ('0202001', 'STANDARD', 'WR1', @p0, 2, 'M', 2000, 4)", new DateTime(2026, 1, 15));
			// Inserted in descending code order, so GetAccountCodes must sort by code.
			Db.Execute("insert into BRABEVIOClient values ('0202001', 'Second client'), ('0101001', 'First client')");
		}

		/// <summary>
		/// Wraps body in an envelope under an element named after method. When user is given, it
		/// sends Basic credentials with a fixed password. WebClient throws WebException on an error
		/// status, which tests use to detect faults.
		/// </summary>
		public static XmlDocument Soap(string method, string body, string user = null)
		{
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				// SOAP 1.1 carries the action, in quotes, in this header.
				client.Headers["SOAPAction"] = "\"" + Ns + method + "\"";
				if (user != null)
				{
					client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":password"));
				}
				XmlDocument doc = new XmlDocument();
				// body goes in unescaped, so callers must escape any XML meant as text themselves.
				doc.LoadXml(client.UploadString(Site + "FinancialModelerService.asmx", string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0} xmlns=\"{1}\">{2}</{0}></soap:Body></soap:Envelope>", method, Ns, body)));
				return doc;
			}
		}

		static string[] Values(XmlDocument doc, string element)
		{
			// Matches elements by local name in Ns at any depth, in document order. Gives an empty
			// array when none match.
			return doc.GetElementsByTagName(element, Ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}

		static string Value(XmlDocument doc, string element)
		{
			// Null when the element is absent, which the login tests use to detect that no user
			// was returned.
			return Values(doc, element).FirstOrDefault();
		}

		[Fact]
		public void GetGUIDGivesNewIds()
		{
			string id = Value(Soap("GetGUID", ""), "GetGUIDResult");
			// 32 lowercase hex digits is the Guid "N" form without hyphens.
			Assert.Matches("^[0-9a-f]{32}$", id);
			Assert.NotEqual(id, Value(Soap("GetGUID", ""), "GetGUIDResult"));
		}

		[Fact]
		public void LoginChecksThePasswordHash()
		{
			// The id is sent in lower case and comes back upper case. A password differing only in
			// case must fail.
			XmlDocument user = Soap("Login", "<userid>webtest</userid><password>secret</password>");
			Assert.Equal(new[] { "WEBTEST", "Web Tester", "true" }, new[] { Value(user, "UserId"), Value(user, "Name"), Value(user, "HasAccess") });
			user = Soap("Login", "<userid>webtest</userid><password>Secret</password>");
			Assert.Null(Value(user, "UserId"));
			Assert.Equal("false", Value(user, "HasAccess"));
		}

		[Fact]
		public void AutoLoginTakesTheSignedInDomainUser()
		{
			Assert.Equal("WEBTEST", Value(Soap("AutoLogin", "", "DOMAIN\\webtest"), "UserId"));
			// With IntranetAutoLogin set to anything but 'Y', the same signed-in user gets no
			// account.
			Db.Execute("update cimsconfigoptions set PropertyValue = 'N'");
			Assert.Null(Value(Soap("AutoLogin", "", "DOMAIN\\webtest"), "UserId"));
		}

		[Fact]
		public void SaveModelWritesTheDocumentInData()
		{
			string id = Guid.NewGuid().ToString("N");
			// The markup is escaped so it travels as text. The file must hold it unescaped.
			Assert.Equal("true", Value(Soap("SaveModel", "<id>" + id + "</id><docText>&lt;model name=\"Plan\" shared=\"false\" creator=\"WEBTEST\"/&gt;</docText>"), "SaveModelResult"));
			Assert.Equal("<model name=\"Plan\" shared=\"false\" creator=\"WEBTEST\"/>", File.ReadAllText(ModelPath(id)));
			File.Delete(ModelPath(id));
			// An id that climbs out of the data folder must fault, and no file may appear one
			// level up.
			Assert.Throws<WebException>(() => Soap("SaveModel", "<id>..\\" + id + "</id><docText>x</docText>"));
			// Points at the data folder's parent, where "..\\id" would have landed.
			Assert.False(File.Exists(Path.Combine(ModelPath(id), "..", "..", id + ".xml")));
		}

		static string ModelPath(string id)
		{
			// Four levels up from the test output directory, then into the service project's data
			// folder.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "BRABEVIO.FinancialModeler", "data", id + ".xml");
		}

		[Fact]
		public void GetSavedModelListGivesSharedAndOwnModels()
		{
			string[] ids = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
			File.WriteAllText(ModelPath(ids[0]), "<model name=\"Own\" shared=\"false\" creator=\"WEBTEST\"/>");
			File.WriteAllText(ModelPath(ids[1]), "<model name=\"Shared\" shared=\"true\" creator=\"OTHER\"/>");
			File.WriteAllText(ModelPath(ids[2]), "<model name=\"Private\" shared=\"false\" creator=\"OTHER\"/>");
			// Files are removed before asserting so a failed assertion leaves nothing behind.
			string[] names = Values(Soap("GetSavedModelList", "<userid>WEBTEST</userid>"), "Name");
			foreach (string id in ids)
			{
				File.Delete(ModelPath(id));
			}
			Assert.Contains("Own", names);
			Assert.Contains("Shared", names);
			Assert.DoesNotContain("Private", names);
		}

		[Fact]
		public void DeleteModelRemovesTheFile()
		{
			string id = Guid.NewGuid().ToString("N");
			File.WriteAllText(ModelPath(id), "<model/>");
			Assert.Equal("true", Value(Soap("DeleteModel", "<id>" + id + "</id>"), "DeleteModelResult"));
			Assert.False(File.Exists(ModelPath(id)));
		}

		[Fact]
		public void GetCalendarPeriodsEndByAMonthFromTodayNewestFirst()
		{
			XmlDocument doc = Soap("GetCalendarPeriods", "");
			// Period 1 of year 2 ends 20 days ahead and period 12 of year 1 ended 10 days ago, so
			// both are kept, newest first. Period 2 ends 60 days ahead and is dropped.
			Assert.Equal(new[] { "2", "1" }, Values(doc, "Year"));
			Assert.Equal(new[] { "1", "12" }, Values(doc, "Period"));
		}

		[Fact]
		public void GetCalendarGroupsPeriodsByYear()
		{
			XmlDocument doc = Soap("GetCalendar", "");
			// Flattens each Calendar into its Year followed by its period numbers: year 1 has 12,
			// and year 2 has 1 and 2.
			Assert.Equal(new[] { "1", "12", "2", "1", "2" }, doc.GetElementsByTagName("Calendar", Ns).Cast<XmlNode>().SelectMany(c => new[] { c["Year"].InnerText }.Concat(c.SelectNodes("*[local-name()='Periods']/*/*[local-name()='Period']").Cast<XmlNode>().Select(p => p.InnerText))).ToArray());
		}

		[Fact]
		public void GetDateFactorByType()
		{
			// Each expected factor is one over the inclusive count of units. 1 to 14 March is two
			// weeks, giving 0.5; 1 to 4 January is four days, giving 0.25.
			Assert.Equal(0.5m, decimal.Parse(Value(Soap("GetDateFactor", "<type>Weeks</type><startDate>2026-03-01</startDate><endDate>2026-03-14</endDate>"), "GetDateFactorResult")));
			Assert.Equal(1m, decimal.Parse(Value(Soap("GetDateFactor", "<type>Months</type><startDate>2026-01-01</startDate><endDate>2026-01-31</endDate>"), "GetDateFactorResult")));
			Assert.Equal(1m, decimal.Parse(Value(Soap("GetDateFactor", "<type>Years</type><startDate>2026-01-01</startDate><endDate>2026-12-31</endDate>"), "GetDateFactorResult")));
			Assert.Equal(0.25m, decimal.Parse(Value(Soap("GetDateFactor", "<type>Days</type><startDate>2026-01-01</startDate><endDate>2026-01-04</endDate>"), "GetDateFactorResult")));
		}

		[Fact]
		public void GetRateCodeResourcesSumsUnitsLeavingOutAccounts()
		{
			// Rate codes are newline separated. Account prefix 02 drops 0202001, so WR1 totals
			// 1000 rather than 3000.
			XmlDocument doc = Soap("GetRateCodeResources", "<rates>WR1\nWR2</rates><accounts>02</accounts><startDate>2026-01-01</startDate><endDate>2026-01-31</endDate>");
			Assert.Equal(new[] { "WR1", "WR2" }, Values(doc, "Code"));
			Assert.Equal(new[] { 1000m, 5m }, Values(doc, "TotalUnits").Select(decimal.Parse));
			Assert.Equal(new[] { "true", "false" }, Values(doc, "PerThousand"));
			// February holds no summary rows, yet both codes are still listed, with zero units.
			doc = Soap("GetRateCodeResources", "<rates>WR1\nWR2</rates><accounts>02</accounts><startDate>2026-02-01</startDate><endDate>2026-02-28</endDate>");
			Assert.Equal(new[] { 0m, 0m }, Values(doc, "TotalUnits").Select(decimal.Parse));
		}

		[Fact]
		public void GetRateCodesGivesEveryRate()
		{
			XmlDocument doc = Soap("GetRateCodes", "");
			Assert.Equal(new[] { "WR1", "WR1", "WR2" }, Values(doc, "Code"));
			Assert.Equal(new[] { "Bins", "Bins", "Waste" }, Values(doc, "Description"));
		}

		[Fact]
		public void GetAccountCodesGivesEveryAccount()
		{
			XmlDocument doc = Soap("GetAccountCodes", "");
			Assert.Equal(new[] { "0101001", "0202001" }, Values(doc, "Code"));
			Assert.Equal(new[] { "First client", "Second client" }, Values(doc, "Name"));
		}

		[Fact]
		public void UpdateRatesChangesAllStandardRatesOrNone()
		{
			// Lines are code, tab, value. The new standard rates sum to 2.5 + 3.75 = 6.25.
			Assert.Equal("true", Value(Soap("UpdateRates", "<ratesString>WR1\t2.5\nWR2\t3.75</ratesString>"), "UpdateRatesResult"));
			Assert.Equal(6.25m, Db.Scalar("select sum(RateValue) from BRABEVIORate where RateTable = 'STANDARD'"));
			// The unknown code NONE makes the whole update fail, and WR1 keeps 2.5 instead of
			// becoming 9.
			Assert.Equal("false", Value(Soap("UpdateRates", "<ratesString>WR1\t9\nNONE\t1</ratesString>"), "UpdateRatesResult"));
			Assert.Equal(6.25m, Db.Scalar("select sum(RateValue) from BRABEVIORate where RateTable = 'STANDARD'"));
		}

		[Fact]
		public void GetAccountCodeStructureGivesTheLevelsInOrder()
		{
			XmlDocument doc = Soap("GetAccountCodeStructure", "<userid>webtest</userid>");
			Assert.Equal("Standard", doc.GetElementsByTagName("GetAccountCodeStructureResult", Ns)[0]["Name"].InnerText);
			Assert.Equal(new[] { "Division", "Department" }, Values(doc, "Description"));
			Assert.Equal(new[] { "1", "3" }, Values(doc, "StartPosition"));
		}

		/// <summary>
		/// Gets the report page, then posts its form back with the report's parameters.
		/// </summary>
		static string PostReport(WebClient client, string orderBy, string accept, string newRates = "WR1\t4")
		{
			// The first GET supplies the hidden state fields that the postback must return.
			string page = client.DownloadString(Site + "Report.aspx");
			Assert.Contains("id=\"reportId\" value=\"Report\"", page);
			NameValueCollection form = new NameValueCollection();
			foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
			{
				// A missing field gives an empty group value rather than an exception.
				form[field] = Regex.Match(page, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value;
			}
			form["Report$newRates"] = newRates;
			// Cutting codes to 4 characters merges 0101001 and 0101002 into account 0101.
			form["Report$accountLength"] = "4";
			form["Report$orderBy"] = orderBy;
			form["Report$startDate"] = "2026-01-01";
			form["Report$endDate"] = "2026-01-31";
			// The Accept header chooses between the HTML page and the Excel download.
			client.Headers["Accept"] = accept;
			return Encoding.UTF8.GetString(client.UploadValues(Site + "Report.aspx", form));
		}

		/// <summary>
		/// Each row of the report table as its class and the text of its cells.
		/// </summary>
		static string[] ReportRows(string html)
		{
			// Only cells holding plain text match. An empty cell adds an empty string, which shows
			// as a double space.
			return Regex.Matches(html, "<tr class=\"([^\"]*)\">(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value + ": " + string.Join(" ", Regex.Matches(m.Groups[2].Value, "<td[^>]*>([^<]*)</td>").Cast<Match>().Select(c => c.Groups[1].Value))).ToArray();
		}

		[Fact]
		public void ReportPostbackBuildsTheCostComparisonTable()
		{
			using (WebClient client = new WebClient())
			{
				string html = PostReport(client, "account", "text/html");
				Assert.Contains("Cost Comparison by Account", html);
				string[] rows = ReportRows(html);
				// WR1 at the new rate 4 costs 1000/1000 × 4 = 4 for 0101. WR2 has no new rate and
				// keeps 15. 0101 totals 1005 units, 2 + 15 = 17 old and 4 + 15 = 19 new.
				Assert.Equal(new[] { "alt-item-row: 0101 WR1 1000 2 4", "item-row: 0101 WR2 5 15 15", "total-row: 0101  1005 17 19", "alt-item-row: 0202 WR1 2000 4 8", "total-row: 0202  2000 4 8", "grand-total-row: Grand Total  3005 21 27" }, rows);
				// Rows 5 and 6 are 0101's items and row 8 is 0202's only item. The grand range
				// D5:D8 can span subtotal row 7, because SUBTOTAL ignores cells that are
				// themselves SUBTOTAL results.
				Assert.Contains("x:fmla=\"=SUBTOTAL(9,C5:C6)\"", html);
				Assert.Contains("x:fmla=\"=SUBTOTAL(9,E8:E8)\"", html);
				Assert.Contains("x:fmla=\"=SUBTOTAL(9,D5:D8)\"", html);
				// For a repeated code the later value counts, and a trailing blank line is
				// ignored, so this matches the single WR1 at 4.
				Assert.Equal(rows, ReportRows(PostReport(client, "account", "text/html", "WR1\t3\nWR1\t4\n")));
			}
		}

		[Fact]
		public void ReportIsAnExcelDownloadWhenAccepted()
		{
			using (WebClient client = new WebClient())
			{
				string html = PostReport(client, "ratecode", "application/vnd.ms-excel");
				// The response type differs from the requested Accept value.
				Assert.Equal("application/ms-excel", client.ResponseHeaders["Content-Type"]);
				// The file name carries a hyphenated 36-character GUID, so each download gets a
				// different name.
				Assert.Matches("^inline;filename=BRABEVIO_WorkBook[0-9a-f-]{36}\\.xls$", client.ResponseHeaders["Content-Disposition"]);
				Assert.Contains("Cost Comparison by Resource", html);
				// Grouped by resource, WR1 totals 1000 + 2000 = 3000 units, formatted with two
				// decimals.
				Assert.Contains("x:fmla=\"=SUBTOTAL(9,C5:C6)\" style=\"mso-number-format:\\#0\\.00;\">3000<", html);
			}
		}
	}
}
