using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using BRABEVIO.Objects;
using BRABEVIO.Database;

namespace BRABEVIO.FinancialModeler 
{
	public class Report : UserControl
	{
		#region Fields

		Hashtable rates;
		int groupStart;
		int dataStart;
		
		#endregion
				
		# region Controls
		
		// Control collections and controls in HTML are mapped to objects as described
		// in the CodeBehind attribute of the <%@Page%> element. "runat=server" in
		// the control element carries this information into the Page attribute.

		// Most of the controls used in the BRABEVIO Prime application are user defined
		// controls (UDCs) based on a ASP.NET user control prototype (.ascx).


		protected System.Web.UI.WebControls.Table ReportTable;
		protected System.Web.UI.WebControls.TableRow HeaderRow;
		protected System.Web.UI.WebControls.TableCell SheetName;
		protected System.Web.UI.WebControls.TableCell AccountRange;
		protected System.Web.UI.WebControls.TableCell DateRange;
		
		// allow the rate: unit updates to be available after the
		// postback
		protected System.Web.UI.HtmlControls.HtmlInputHidden newRates;
		protected System.Web.UI.HtmlControls.HtmlInputHidden accountLength;
		protected System.Web.UI.HtmlControls.HtmlInputHidden orderBy;
		protected System.Web.UI.HtmlControls.HtmlInputHidden startDate;
		protected System.Web.UI.HtmlControls.HtmlInputHidden endDate;
		protected System.Web.UI.HtmlControls.HtmlGenericControl ParametersPanel;
		
		#endregion
		#region Event Handling Methods

		/// <summary>
		/// On the first request the parameters panel is shown. On a postback
		/// the updated rates are read, the report table is built from the
		/// database and shown, and when the client accepts Excel the response
		/// is sent as an Excel workbook.
		/// </summary>

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(this.Page.IsPostBack)
			{

				this.ReportTable.Visible=true;
				this.ParametersPanel.Visible=false;

				rates = new Hashtable();
				string[] rateparts = new string[2];
				string[] rs = this.newRates.Value.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);

				foreach(string r in rs)
				{
					rateparts = r.Split('\t');
					// Each line must look like "key<tab>rate". Empty lines are skipped, and a
					// repeated key takes the rate of its last line.
					rates[rateparts[0]] = rateparts[1];
									
				}

				DataSet dSet = GetDataSet();
				this.BuildSpreadSheet(dSet);

				// When the Accept header is missing this lookup throws. Clearing here removes only
				// the headers and buffered output; the table rendered later becomes the workbook
				// body.
				if(Request.Headers["Accept"].IndexOf("ms-excel") != -1)
				{
					Response.Clear();          
					Response.ClearHeaders(); 
					Response.ContentType = "application/ms-excel"; 
					Response.AddHeader("Content-Disposition", "inline;filename=" + this.Name + ".xls"); 
				}
			}
			else
			{
				// The control's ClientID is exposed to the client page as a hidden field named
				// "reportId".
				this.Page.RegisterHiddenField("reportId",this.ClientID);
				this.ReportTable.Visible=false;
				this.ParametersPanel.Visible=true;
			}

		}
		#endregion

		#region Properties

		/// <summary>
		/// Returns a unique name for the workbook.
		/// </summary>

		public String Name
		{
			// A new Guid is made on every read, so each call gives a different name.
			get{return "BRABEVIO_WorkBook" + Guid.NewGuid().ToString();}
		}


		#endregion

		#region Utility Methods

		/// <summary>
		/// Based on the dropdown selection for order by (ie 1st column)
		/// the column and sheet names are updated accordingly.
		/// </summary>
		private void UpdateHeader()
		{
			if(this.orderBy.Value == "ratecode")
			{
				HeaderRow.Cells[0].Text="Resource";
				HeaderRow.Cells[1].Text="Account";
				SheetName.Text="Cost Comparison by Resource";
			}
			else
			{
				HeaderRow.Cells[0].Text="Account";
				HeaderRow.Cells[1].Text="Resource";
				SheetName.Text="Cost Comparison by Account";
			}
			DateRange.Text=String.Format("{0} - {1}",Server.HtmlEncode(this.startDate.Value),Server.HtmlEncode(this.endDate.Value));
		}

		/// <summary>
		/// Build a SQL statement that can help determine which rate code has
		/// been used to assess a charge in the  BRABEVIO account.  Rate codes are
		/// used for specialty charges ie HAZARDOUS WASTE, FURNISHED BINS etc..
		///  This functionality was based on one of the reports for the current
		/// BRABEVIO accounting system.
		/// </summary>
		/// <returns>a string containing the sql statement</returns>
		private String BuildSql()
		{
			// The placeholder columns come before the fixed AccountCode and RateCode columns, so
			// "order by 1,2" sorts by the chosen first column. Money1 begins equal to MoneyValue
			// and is overwritten later with the adjusted charge.
			string sql = @"
SELECT 
	{0}
	substring(BRABEVIOSummary.AccountCode, 1, @AccountLength) as AccountCode, BRABEVIOSummary.Ratecode as RateCode,
    MAX(BRABEVIOSummary.RateValue) as RateValue,
    MAX(BRABEVIOSummary.BillFlag2) as BillFlag2,
    SUM(BRABEVIOSummary.ResourceUnits) as ResourceUnits,
    SUM(BRABEVIOSummary.MoneyValue) as MoneyValue,
	SUM(BRABEVIOSummary.MoneyValue) as Money1
  FROM BRABEVIOSummary
  WHERE  BRABEVIOSummary.EndDate BETWEEN @DateStart AND @DateEnd
  group by substring(BRABEVIOSummary.AccountCode, 1, @AccountLength), BRABEVIOSummary.RateCode
  order by 1,2
";
			// reverse the column order 
			if(this.orderBy.Value == "ratecode")
			{
				// This fills the {0} placeholder at the start of the select list. The group by
				// clause does not change, so only the display and sort order of the first two
				// columns is reversed.
				sql = string.Format(sql,
					"BRABEVIOSummary.Ratecode as RateCode, substring(BRABEVIOSummary.AccountCode, 1, @AccountLength) as AccountCode,"); 
			}
			else
			{
				sql = string.Format(sql,
					"substring(BRABEVIOSummary.AccountCode, 1, @AccountLength) as AccountCode, BRABEVIOSummary.Ratecode as RateCode,"); 
			}

			return sql;
		}
		
		/// <summary>
		/// Fetch the data using the selection parameters chosen by the user.
		/// </summary>
		
		private DataSet GetDataSet()
		{
			string strConn = BRABEVIO.Objects.DataSource.GetWebConnectionString();

			// get the data for the report
			DbParameter[] sqlparams = new DbParameter[]
				{
					new DbParameter("@DateStart", DbTypes.DateTime,this.startDate.Value),
					new DbParameter("@DateEnd", DbTypes.DateTime, this.endDate.Value),
					new DbParameter("@AccountLength", DbTypes.Int32, this.accountLength.Value)
				};

			
			return DbHelper.ExecuteDataset(strConn, CommandType.Text, BuildSql(), sqlparams);
		}
		

		/// <summary>
		/// Reads the rows returned from the database and adds them as rows in the spread sheet
		/// The spreadsheet is build around a column for account codes, column for fixed rate
		/// charges and a column for the calculated rate. In addition the spread sheet includes
		/// a total for each group of account codes and a grand total at the end.
		/// </summary>
		public void BuildSpreadSheet(DataSet dSet)
		{
			double ru, mv, newMv;
			double totalRU = 0; double totalMV = 0;double totalMV1= 0;
			double groupRU = 0; double groupMV = 0;double groupMV1= 0;

			string ratecode;
			string account;
			string lastAccount="";
			string rateKey;
			
			// update the column headings and sheet name based on the sort order
			this.UpdateHeader();

			// all the data rows for sections will start from here.
			this.dataStart=this.groupStart=this.ReportTable.Rows.Count+1;

			for(int i=0;i<dSet.Tables[0].Rows.Count;i++)
			{

				DataRow row = dSet.Tables[0].Rows[i];

				account = row[0].ToString().Trim();
				ratecode = row[1].ToString().Trim();
				// The key is read by column name, so it stays the rate code whichever column order
				// BuildSql picked. Column 0 and column 1 follow that order.
				rateKey = row["RateCode"].ToString().Trim();
			
				ru =Convert.ToDouble(row["ResourceUnits"]);
				mv =Convert.ToDouble(row["MoneyValue"]);

				// if the ratecode/unit key is available recalculate
				// the values of with the updated rate.
	
				if(this.rates.ContainsKey(rateKey))
				{				
					// A BillFlag2 of "M" scales the units by .001 before the rate is applied. For
					// example, 5000 units at a rate of 2 give 10.
					if(row["BillFlag2"].ToString().Trim().Equals("M"))
					{
						// convert to metric.
						newMv = ru * .001 * Convert.ToDouble(rates[rateKey]);
					}
					else
					{
						newMv = ru * Convert.ToDouble(rates[rateKey]);
					}	
				}	
				else
				{
					// With no updated rate for this code, the adjusted charge equals the original
					// charge, since Money1 is the same sum as MoneyValue.
					newMv = Convert.ToDouble(row["Money1"]);
				}

				// update the original data
				row["MoneyValue"] = Math.Round(mv,2);
				// The DataRow holds rounded values, but the totals and the displayed cells use the
				// values before rounding.
				row["Money1"] = Math.Round(newMv,2);

				// update the grand totals for resource amount, actual charge, adj charge
				totalRU = totalRU + ru;
				totalMV = totalMV + mv;
				totalMV1 = totalMV1 + newMv;

				// if we are at a break, output the total for this
				// group.

				if(account != lastAccount  && i!=0)
				{
					this.AddRow("total", lastAccount,"",groupRU,groupMV,groupMV1);
					// The next group starts on the row after this subtotal row, so each SUBTOTAL
					// range holds only its own group's data rows.
					this.groupStart=this.ReportTable.Rows.Count+1;
					groupRU = groupMV = groupMV1 = 0;
				}

				// increment the totals for the group
				groupRU = groupRU + ru;
				groupMV = groupMV + mv;
				groupMV1 = groupMV1 + newMv;

				// now output a row of data
				if(i%2==0)
				{
					AddRow("alt-item",account, ratecode , ru , mv , newMv);
				}
				else
				{
					AddRow("item",account, ratecode , ru , mv , newMv);
				}

				lastAccount=account;
                
			}

			// output the sub total for last group
			this.AddRow("total",lastAccount,"",groupRU,groupMV,groupMV1);

			// output a grand total.
			this.AddRow("grand-total", "Grand Total", "" , totalRU , totalMV , totalMV1);

		}
		/// <summary>
		/// Adds a row to the report spread sheet.
		/// light columns are used for alternating rows which helps readibilty.
		/// totals rows are bolded and calculated using Excel's subtotal function
		/// to describe an sum for the group column cells.
		/// </summary>
		/// <param name="type">describes row styling values = item,alt-item,total, grand total</param>
		/// <param name="data">the values belonging to each cell</param>
		public void AddRow(string type, params object[] data)
		{
			TableRow row = new TableRow();
			row.CssClass=type+"-row";

			// add the cells of data to the row
			for(int i=0;i<data.Length;i++)
			{
				// Every cell is HTML-encoded. Numeric cells also carry x:num so Excel reads them
				// as numbers.
				TableCell cell = new TableCell();
				cell.CssClass=type + "-cell";
				cell.Text = Server.HtmlEncode(data[i].ToString());
		
				// formatting for specific cell types
				switch(data[i].GetType().Name)
				{
					case "String":
						cell.HorizontalAlign=HorizontalAlign.Left;
						break;
					case "Int32":
					case "Int16":
					case "Double":
					case "Decimal":
						cell.Style.Add("mso-number-format","\\#0\\.00");
						cell.HorizontalAlign=HorizontalAlign.Right;
						cell.Attributes.Add("x:num",data[i].ToString());
						
						// calculate the excel sub totaling column formula
						string colformula = GetXLCol(i);
						// groupStart is 1-based while Rows.Count is read before this row is added,
						// so an empty group gets no formula.
						if(type=="total" && this.groupStart <= this.ReportTable.Rows.Count)
						{						
							// The formula covers the group's data rows from groupStart up to the
							// row count before this total row is added, so it ends on the last
							// data row. Function 9 of SUBTOTAL is a sum, and the grand total can
							// skip nested subtotals.
							cell.Attributes.Add("x:fmla",string.Format("=SUBTOTAL(9,{0}{1}:{0}{2})",colformula,
								this.groupStart,this.ReportTable.Rows.Count));
						}
						else if (type=="grand-total" && this.dataStart <= this.ReportTable.Rows.Count -1)
						{
							// The grand total range stops one row above the current count, which
							// leaves out the last group's total row that was added just before it.
							cell.Attributes.Add("x:fmla",string.Format("=SUBTOTAL(9,{0}{1}:{0}{2})",colformula,
								this.dataStart,this.ReportTable.Rows.Count-1));	
						}
						break;
					default:
						break;
				}


				// add this cell to the row
				row.Cells.Add(cell);
			}

			this.ReportTable.Rows.Add(row);
		}

		/// <summary>
		/// Fetches a string corresponding to a character column for MS excel.
		/// used for subtotaling columns.
		/// </summary>
		/// <param name="Col">the column number into array of columns</param>
		/// <returns>the Excel column letters, or null beyond column ZZ</returns>
		private string GetXLCol(int Col)
		{		

			// only two letter columns (up to ZZ) are supported.

			if(Col>701) 
				return null;

			string XLCol;
			int remainder;
			if(Col<=25)
			{
				// 65 is the character code of 'A', so index 0 becomes "A" and index 25 becomes
				// "Z".
				XLCol=Convert.ToChar(65+Col).ToString();
			}
			else
			{
				remainder = Col/26 - 1 ;
				// Col is taken as a 0-based index, so 26 maps to "AA" (26/26-1 = 0 gives 'A', then
				// 26%26 = 0 gives 'A') and 701 maps to "ZZ" (701/26-1 = 25 gives 'Z', then 701%26
				// = 25 gives 'Z').
				XLCol=Convert.ToChar(65+remainder) + GetXLCol(Col%26);
			}
		
			return XLCol;
		}

		#endregion

		#region OnInit, InitializeComponent

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before base.OnInit so that Page_Load is hooked up before
			// the Load event fires.
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion
	}
}
