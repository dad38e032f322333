/*
 * Runs an ASP.NET web service behind a financial modelling client: it signs users in by password
 * or by Windows domain name, keeps model documents as XML files in the application's data folder,
 * and reads calendar periods, rates, account codes and account-structure levels from the database.
 * Each database call goes through DbHelper using the connection string from DataSource, and the
 * rows read are copied into the plain nested classes the service returns. Saving and deleting both
 * resolve a model id through GetModelPath, which keeps the file inside the data folder, while
 * listing scans that folder and reads each file's root attributes. GetDateFactor is pure date
 * arithmetic, and UpdateRates is the only method that writes to the database, doing all its
 * updates in one transaction.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.IO;

using BRABEVIO.Database;
using BRABEVIO.Objects;

namespace BRABEVIO.FinancialModeler {
	/// <summary>
	/// Clients built from this service's WSDL bind to this namespace, so changing it changes the
	/// service contract.
	/// </summary>
	[WebService(Namespace="http://financialmodeler.example/FinancialModeler/")]
	public class FinancialModelerService : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;

		public FinancialModelerService()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}
		///<summary>
		///Method that can be called to initialize the components of the service.
		///</summary>
		private void InitializeComponent() {
			
		}
		///<summary>
		///Disposes the service components
		///</summary> 
		protected override void Dispose( bool disposing ) {
			// Components are disposed only when they exist; base.Dispose runs in every case.
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region WebMethods

		/// <summary>
		/// Not cached: each read calls DataSource again, so every web method builds its connection
		/// from the current setting.
		/// </summary>
		public static string ConnectionString {get {return DataSource.GetWebConnectionString();}}

		/// <summary>
		/// Deletes a saved model.
		/// </summary>
		/// <param name="id">The id of the model to delete.</param>
		/// <returns>True if the model no longer exists.</returns>
		[WebMethod]
		public bool DeleteModel(string id) {
			// The id is checked before the file is touched, so an id that would point outside the
			// data folder ends the call with ArgumentException.
			string path = GetModelPath(id);
			try {
				File.Delete(path);
			}
			catch (Exception e) {
				throw e;
			}
			// File.Delete does not fail when the file is already gone, so deleting an absent model
			// still returns true.
			return !File.Exists(path);
		}

		/// <summary>
		/// Gets a unique ID from the server for the financial model
		/// </summary>
		[WebMethod]
		public string GetGUID() {
			// The N format gives 32 hex digits with no hyphens or braces, a name that passes the
			// GetModelPath check.
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Checks login of a user and returns login name
		/// </summary>
		[WebMethod]
		public BrabevioUser Login(string userid, string password) {
			BrabevioUser user;
			// A user in several groups yields one row per group, and only the first row returned
			// is used below.
			string queryString = "SELECT U.UserID, U.UserFullName, G.GroupType, G.*\r\n" +
				"FROM BRABEVIOUser U\r\n" +
				"INNER JOIN BRABEVIOUserToUserGroup UG\r\n" +
				"ON U.UserID = UG.UserID\r\n" +
				"INNER JOIN BRABEVIOUserGroup G\r\n" +
				"ON G.GroupID = UG.GroupID \r\n" +
				"WHERE UPPER(U.UserID) = @userid\r\n" +
				"AND U.Password = @password";
			// The id is upper-cased to match UPPER(U.UserID), so login ids are case-insensitive;
			// the password is compared as a 32-bit hash from Hash.HashPJW, not as text.
			DbParameter[] parameters = new DbParameter[2] {
															  new DbParameter("@userid",DbTypes.NVarChar,userid.ToUpper()),
															  new DbParameter("@password",DbTypes.Int32,4,Hash.HashPJW(password))
														  };
			DbDataReader reader = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,queryString,parameters);
			
			try
			{
				// if we find a Userid in the database with that password
				if (reader.Read()) 
				{
					try
					{
						// Access is true only when the group's AllowFinModeler value reads exactly
						// "9"; looking up a column the result does not have throws
						// IndexOutOfRangeException.
						user = new BrabevioUser(reader.GetString(0).Trim(), reader.GetString(1), reader["AllowFinModeler"].ToString().Equals("9"));
					}
					catch (IndexOutOfRangeException)
					{
						// Used when the group table has no AllowFinModeler column, so the group's
						// GroupType decides access with the same "9" test.
						user = new BrabevioUser(reader.GetString(0).Trim(), reader.GetString(1), reader["GroupType"].ToString().Equals("9"));
					}
				}
				else 
				{
					// No matching user or wrong password gives an empty user whose HasAccess is
					// false and whose UserId is null.
					user = new BrabevioUser();
				}
			}
			finally
			{
				// Closing in finally frees the reader even when building the user throws.
				reader.Close();
			}

			return user;
		}

		/// <summary>
		/// Logs in the current domain user if intranet auto login is enabled
		/// </summary>
		[WebMethod]
		public BrabevioUser AutoLogin() {
			BrabevioUser user;
			string query = "select PropertyValue from cimsconfigoptions where PropertyName = 'IntranetAutoLogin'";
			bool autoLogin;
			
			try
			{
				// Auto login is on only when the option reads exactly "Y"; a missing row or any
				// query error falls to the catch and turns it off.
				autoLogin = DbHelper.ExecuteScalar(ConnectionString,CommandType.Text,query).ToString().Equals("Y");
			}
			catch
			{
				autoLogin = false;
			}

			// LOGON_USER is filled by the web server's Windows authentication; an empty value
			// means an anonymous request, which gets the empty user.
			if (autoLogin && Context.Request.ServerVariables["LOGON_USER"] != "") 
			{
				string queryString = "SELECT U.UserID, U.UserFullName, G.GroupType, G.*\r\n" +
					"FROM BRABEVIOUser U\r\n" +
					"INNER JOIN BRABEVIOUserToUserGroup UG\r\n" +
					"ON U.UserID = UG.UserID\r\n" +
					"INNER JOIN BRABEVIOUserGroup G\r\n" +
					"ON G.GroupID = UG.GroupID \r\n" +
					"WHERE UPPER(U.DomainUserName) = @domainusername";
				// Matching is case-insensitive because both the domain name and the column are
				// upper-cased.
				DbParameter[] parameters = new DbParameter[1]{new DbParameter("@domainusername", DbTypes.VarChar, Context.Request.ServerVariables["LOGON_USER"].ToUpper())};

				DbDataReader reader = DbHelper.ExecuteReader(ConnectionString,CommandType.Text, queryString, parameters);
			
				try
				{
					// if we find a Userid in the database with that domain user name
					if (reader.Read()) 
					{
						try
						{
							// Same access rule as Login: AllowFinModeler equal to "9", falling
							// back to GroupType when that column is absent.
							user = new BrabevioUser(reader.GetString(0).Trim(), reader.GetString(1), reader["AllowFinModeler"].ToString().Equals("9"));
						}
						catch (IndexOutOfRangeException)
						{
							user = new BrabevioUser(reader.GetString(0).Trim(), reader.GetString(1), reader["GroupType"].ToString().Equals("9"));
						}
					}
					else 
					{
						user = new BrabevioUser();
					}
				}
				finally
				{
					reader.Close();
				}
				return user;
			}

			return new BrabevioUser();
		}

		/// <summary>
		/// The user object returned to the client; the parameterless constructor gives the
		/// denied-access user and also lets the XML serializer build instances.
		/// </summary>
		public class BrabevioUser 
		{
			private string _userid;
			private string _name;
			private bool _access;

			public BrabevioUser() 
			{
				_access = false;
			}
			public BrabevioUser(string id, string name, bool access) 
			{
				_userid = id;
				_name = name;
				_access = access;
			}

			public string UserId {get {return _userid;} set {_userid = value;}}
			public string Name {get {return _name;} set {_name = value;}}
			public bool HasAccess {get {return _access;} set {_access = value;}}
		}

		/// <summary>
		/// Gets list of saved models from the server
		/// </summary>
		[WebMethod]
		public Model[] GetSavedModelList(string userid) {
			ArrayList models = new ArrayList();
			XmlTextReader r = null;

			// Models live as id.xml files in the application's data folder; files with any other
			// extension are ignored.
			DirectoryInfo dir = new DirectoryInfo(Server.MapPath("data"));
			foreach (FileInfo file in dir.GetFiles()) 
			{
				if (file.Extension == ".xml") {
					try {
						r = new XmlTextReader(file.OpenText());
						// With no resolver, external references in a model file are not fetched
						// while its root is read.
						r.XmlResolver = null;
						// Only the root element is read, so listing costs one element per file
						// whatever the model size.
						r.MoveToContent();
						// A file is listed only if its root has name, shared and creator
						// attributes, and it is either shared ("true", case-sensitive) or created
						// by exactly this userid.
						if (r.GetAttribute("name") != null && r.GetAttribute("shared") != null && r.GetAttribute("creator") != null && (r.GetAttribute("shared").Equals("true") || r.GetAttribute("creator").Equals(userid))) {
							// The model id is the file name without ".xml", the same id SaveModel
							// and DeleteModel take.
							models.Add(new Model(r.GetAttribute("name"),file.Name.Replace(".xml",""), r.GetAttribute("creator"), r.GetAttribute("shared").Equals("true")));
						}
					}
					catch {
					}
					finally {
						// A file that fails to parse is skipped by the empty catch, and its reader
						// is still closed here.
						if (r != null) r.Close();
					}
				}
			}
			Model[] ret = new Model[models.Count];
			models.CopyTo(ret,0);
			return ret;
		}

		/// <summary>
		/// Summary of one saved model as listed to the client; the document itself is not included.
		/// </summary>
		public class Model 
		{
			private string _id;
			private string _name;
			private string _creator;
			private bool _shared;

			public Model() {}
			public Model(string name, string id, string creator, bool shared) 
			{
				_name = name;
				_id = id;
				_creator = creator;
				_shared = shared;
			}

			public string Name {get {return _name;} set {_name = value;}}
			public string ID {get {return _id;} set {_id = value;}}
			public string Creator {get {return _creator;} set {_creator= value;}}			
			public bool Shared {get {return _shared;} set {_shared = value;}}
			
		}

		/// <summary>
		/// Saves a model to the server
		/// </summary>
		/// <param name="id">The id of the model.</param>
		/// <param name="docText">The model document.</param>
		/// <returns>True if the model was saved.</returns>
		[WebMethod]
		public bool SaveModel(string id, string docText) {
			// Failures reach the caller as exceptions, so the value returned after a finished
			// write is true.
			bool success = false;

			// create the document
			string path = GetModelPath(id);
				
			try 
			{
				// CreateText creates the file or overwrites an existing model with the same id,
				// writing UTF-8 text.
				StreamWriter sw = File.CreateText(path);
				sw.Write(docText);
				sw.Flush();
				sw.Close();
				success = true;
			}
			catch (Exception e) 
			{
				throw e;
			}

			return success;
		}

		private string GetModelPath(string id) {
			// Full path of the data folder, with the same normalisation applied as the model path
			// so the two compare.
			string dataPath = Path.GetFullPath(Server.MapPath("data"));
			// GetFullPath resolves ".." and extra separators, so an id like "..\\x" lands outside
			// the data folder here.
			string path = Path.GetFullPath(string.Format("{0}\\{1}.xml", dataPath, id));
			// The resolved file's folder must equal the data folder, compared case-insensitively;
			// an id such as "sub\\x" or "..\\x" fails this and is rejected.
			if (string.Compare(Path.GetDirectoryName(path), dataPath.TrimEnd('\\'), true) != 0) {
				throw new ArgumentException("Invalid model id.", "id");
			}
			return path;
		}

		#endregion

		#region Help Functions

		#region Calendar

		[WebMethod]
		public CalendarPeriod[] GetCalendarPeriods() 
		{
			ArrayList calendarPeriods = new ArrayList();
			// Only periods that end by one month from today are returned, newest year and period
			// first.
			string query = "SELECT Year, Period, PeriodBeginDate, PeriodEndDate FROM BRABEVIOCalendar WHERE PeriodEndDate <= @currentDate ORDER BY Year DESC, Period DESC";
			DbParameter[] parameters = new DbParameter[1] {new DbParameter("@currentDate", DbTypes.DateTime, DateTime.Today.AddMonths(1))};

			DbDataReader results = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,query, parameters);

			while (results.Read()) 
			{
				// Columns are read by position, so the SELECT order must stay Year, Period, begin
				// date, end date.
				calendarPeriods.Add(new CalendarPeriod(results.GetInt32(0), results.GetInt32(1), results.GetDateTime(2),results.GetDateTime(3)));
			}

			results.Close();

			CalendarPeriod[] cp = new CalendarPeriod[calendarPeriods.Count];
			calendarPeriods.CopyTo(cp, 0);
			return cp;
		}

		/// <summary>
		/// One year's periods, built by GetCalendar in the order the rows arrive.
		/// </summary>
		public class Calendar 
		{
			private int _year;
			private ArrayList _periods;

			public Calendar() 
			{
				_periods = new ArrayList();
			}

			public Calendar(int year) 
			{
				_periods = new ArrayList();
				_year = year;
			}

			public int Year { get { return _year; } set { _year = value; }}

			public void Add (CalendarPeriod item) 
			{
				_periods.Add(item);
			}

			/// <summary>
			/// The getter returns a fresh array each time, so changing it does not change the
			/// calendar; assigning Periods has no effect, and periods are added only through Add.
			/// </summary>
			public CalendarPeriod[] Periods 
			{
				get 
				{
					CalendarPeriod[] ret = new CalendarPeriod[_periods.Count];
					_periods.CopyTo(ret, 0);
					return ret;
				}
				set {}
			}
		}
		
		public class CalendarPeriod 
		{
			private int _year;
			private int _period;
			private DateTime _startDate;
			private DateTime _endDate;

			public CalendarPeriod() {}
			public CalendarPeriod(int year, int period, DateTime startDate, DateTime endDate) 
			{
				_year = year;
				_period = period;
				_startDate = startDate;
				_endDate = endDate;
			}

			public int Year { get { return _year; } set { _year = value; }}
			public int Period { get { return _period; } set { _period = value; }}
			public DateTime StartDate { get { return _startDate; } set { _startDate = value; }}
			public DateTime EndDate { get { return _endDate; } set { _endDate = value; }}
		}

		[WebMethod]
		public Calendar[] GetCalendar() 
		{
			ArrayList calendar = new ArrayList();
			string query = "SELECT Year, Period, PeriodBeginDate, PeriodEndDate FROM BRABEVIOCalendar ORDER BY Year, Period";
			Calendar c = null;
			DbDataReader results = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,query);

			while (results.Read()) 
			{
				// A new Calendar starts whenever the year changes; this needs the ORDER BY Year so
				// each year's rows arrive together and form one entry.
				if (c == null || c.Year != results.GetInt32(0)) 
				{
					c =new Calendar(results.GetInt32(0));
					calendar.Add(c);
				}
				c.Add(new CalendarPeriod(results.GetInt32(0), results.GetInt32(1), results.GetDateTime(2),results.GetDateTime(3)));
			}

			results.Close();

			Calendar[] cp = new Calendar[calendar.Count];
			calendar.CopyTo(cp, 0);
			return cp;
		}
		#endregion

		#region Adjustment Factor
		[WebMethod]
		public decimal GetDateFactor(string type, DateTime startDate, DateTime endDate) 
		{
			// make our times go till the end of the day not the beginning
			endDate = endDate.AddDays(1);

			// Months are counted by stepping one calendar month from startDate while before the
			// exclusive end; e.g. the first to the last day of a 31-day month gives 31 days in one
			// month, average 31, month factor 1.
			decimal months = 0;
			decimal daysInMonths = 0;
			DateTime i = startDate;
			// Days between the dates, counting both the first and last day because endDate was
			// moved one day on.
			TimeSpan ts = new TimeSpan(endDate.Ticks - startDate.Ticks);
			// If endDate was more than a day before startDate the loop never runs, months stays 0
			// and the average divides by zero, throwing DivideByZeroException.
			for (;i < endDate;i = i.AddMonths(1)) 
			{
				months++;
				daysInMonths += DateTime.DaysInMonth(i.Year, i.Month);
			}

			// get avg days in month
			decimal avgDaysInMonth = daysInMonths / months;

			// month factor
			decimal monthFactor = ts.Days / avgDaysInMonth;

			// year factor
			decimal yearFactor = monthFactor / 12;

			// weeks factor
			decimal weekFactor = (decimal)ts.Days / 7;

			// default value
			decimal adj = ts.Days;

			// weeks factor
			if (type == "Weeks") adj = weekFactor;

			// months factor
			else if (type == "Months") adj = monthFactor;

			// years factor
			else if (type == "Years") adj = yearFactor;

			// Returns the inverse: for the 31-day example, "Months" gives 1, "Weeks" gives 7/31
			// (about 0.226), and any other type gives 1/31.
			return 1/adj;
		}
		#endregion

		#region Rates
		/// <summary>
		/// Gets list of rate codes
		/// </summary>		
		[WebMethod]
		public Rate[] GetRateCodeResources(string rates, string accounts, DateTime startDate, DateTime endDate) 
		{
			ArrayList codes = new ArrayList();
			ArrayList parameterList = new ArrayList();

			parameterList.Add(new DbParameter("@startdate",DbTypes.DateTime, startDate));
			parameterList.Add(new DbParameter("@enddate", DbTypes.DateTime, endDate));

			// Each line becomes its own parameter @ratecode0, @ratecode1 and so on for the IN
			// list; an empty line, as from a trailing newline, still adds an empty code.
			string[] ratecodes = rates.Split('\n');
			string[] codeNames = new string[ratecodes.Length];
			for (int i = 0; i < ratecodes.Length; i++) 
			{
				codeNames[i] = "@ratecode" + i;
				parameterList.Add(new DbParameter(codeNames[i], DbTypes.NVarChar, ratecodes[i]));
			}

			string codestring = string.Join(",", codeNames);
			string accountclause = "";
			int accountIndex = 0;

			// Empty account lines are skipped so they add no clause.
			foreach (string account in accounts.Split('\n')) 
			{
				if (account.Length > 0) 
				{
					string accountName = "@account" + accountIndex++;
					// Each account is a prefix: "12" adds "substring(S.accountCode,1,2) !=
					// @account0", keeping summary rows under that prefix out of the unit totals.
					accountclause += string.Format("and substring(S.accountCode,1,{0}) != {1}\n", account.Length, accountName);
					parameterList.Add(new DbParameter(accountName, DbTypes.NVarChar, account));
				}
			}

			DbParameter[] parameters = (DbParameter[])parameterList.ToArray(typeof(DbParameter));

			// The account clauses go into the join's ON condition, not the WHERE, so they only
			// drop summary rows; with the outer join every requested rate still appears, with a
			// null unit sum when nothing matches.
			string query = string.Format(@"select R.RateCode, max(R.Description), max(R.RateValue), max(R.RateValue2), sum(S.ResourceUnits)
from BRABEVIORate R
left outer join BRABEVIOSummary S 
on S.RateCode = R.RateCode
and S.RateTable = R.RateTable
and  S.EndDate Between @startdate and @enddate
{1}
where R.RateCode in ({0})
group by R.RateCode", codestring, accountclause);
			DbDataReader results = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,query,parameters);

			while (results.Read()) {
				// Null rate values and unit sums become 0, and PerThousand is true only when
				// RateValue2 reads "M".
				codes.Add(new Rate(results.GetString(0).Trim(),results.GetString(1), results.IsDBNull(2)?0:results.GetDecimal(2), !results.IsDBNull(3) && results.GetString(3).Equals("M"),results.IsDBNull(4)?0:results.GetDecimal(4)));
			}

			results.Close();

			Rate[] r = new Rate[codes.Count];
			codes.CopyTo(r,0);
			return r;
		}

		/// <summary>
		/// Gets list of rate codes
		/// </summary>		
		[WebMethod]
		public Rate[] GetRateCodes() 
		{
			ArrayList codes = new ArrayList();

			// Distinct removes identical rows only; a code with different values in several rate
			// tables appears once per distinct row.
			string query = "SELECT Distinct RateCode, Description, RateValue, Ratevalue2 FROM BRABEVIORate ORDER BY RateCode";
			DbDataReader results = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,query);

			while (results.Read()) {
				codes.Add(new Rate(results.GetString(0).Trim(),results.GetString(1), results.IsDBNull(2)?0:results.GetDecimal(2), !results.IsDBNull(3) && results.GetString(3).Equals("M")));
			}

			results.Close();

			Rate[] r = new Rate[codes.Count];
			codes.CopyTo(r,0);
			return r;
		}

		public class Rate 
		{
			private string _code;
			private string _description;
			private decimal _value;
			private decimal _totalUnits;
			private bool _perThousand;

			/// <summary>
			/// Defaults give an empty code and description with zero value and units, which the XML
			/// serializer needs to create instances.
			/// </summary>
			public Rate() : this("", "", 0, false, 0) {}
			public Rate(string code, string description, decimal value, bool perThousand) : this(code, description, value, perThousand, 0) {}
			public Rate(string code, string description, decimal value, bool perThousand, decimal totalUnits) 
			{
				_code = code;
				_description = description;
				_value = value;
				_perThousand = perThousand;
				_totalUnits = totalUnits;
			}

			public string Description {get {return _description;} set {_description = value;}}
			public string Code {get {return _code;} set {_code = value;}}
			public decimal Value {get {return _value;} set {_value = value;}}
			public decimal TotalUnits {get {return _totalUnits;} set {_totalUnits = value;}}
			public bool PerThousand {get {return _perThousand;} set {_perThousand = value;}}
		}


		/// <summary>
		/// Gets list of account codes
		/// </summary>		
		[WebMethod]
		public Account[] GetAccountCodes() 
		{
			ArrayList accounts = new ArrayList();

			// Account codes come from the client table, one entry per distinct code and name pair.
			string query = "SELECT Distinct AccountCode, AccountName FROM BRABEVIOClient ORDER BY AccountCode";
			DbDataReader results = DbHelper.ExecuteReader(ConnectionString,CommandType.Text,query);

			while (results.Read()) {
				accounts.Add(new Account(results.GetString(0).Trim(),results.GetString(1)));
			}

			results.Close();

			Account[] a = new Account[accounts.Count];
			accounts.CopyTo(a,0);
			return a;
		}

		public class Account 
		{
			private string _code;
			private string _name;

			public Account() {}
			public Account(string code, string name) 
			{
				_code = code;
				_name = name;				
			}

			public string Name {get {return _name;} set {_name = value;}}
			public string Code {get {return _code;} set {_code = value;}}
		}

		/// <summary>
		/// Updates standard rate values
		/// </summary>
		/// <param name="ratesString">Lines of rate code and value separated by a tab.</param>
		/// <returns>True if all rates were updated.</returns>
		[WebMethod]
		public bool UpdateRates(string ratesString) 
		{
			bool success = false;
			string[] rateParts = new string[2];
			string updateQuery = "UPDATE BRABEVIORate SET RateValue = @rateValue WHERE RateTable = 'STANDARD' AND RateCode = @rateCode";
			// Empty lines are dropped; each remaining line must read code, tab, value, such as
			// "A1\t12.5".
			string[] rates = ratesString.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
			// The two parameters are built once and their values replaced for each line before
			// every update.
			DbParameter[] parameters = new DbParameter[2]
										{
											new DbParameter("@rateCode",DbTypes.NVarChar), 
											new DbParameter("@rateValue",DbTypes.Decimal)
										};
			DbConnection conn = null;
			DbTransaction tran = null;
			
			try 
			{
				conn = new DbConnection(ConnectionString);
				conn.Open();
				// All updates share this transaction, so they are kept together or rolled back
				// together.
				tran = conn.BeginTransaction();

				for (int i = 0;i < rates.Length;i++) 
				{
					// A line without a tab leaves rateParts with one element, and reading
					// rateParts[1] throws, which rolls back every line.
					rateParts = rates[i].Split('\t');
					parameters[0].Value = rateParts[0];
					// decimal.Parse follows the server's current culture; a value that does not
					// parse throws and rolls back the batch.
					parameters[1].Value = decimal.Parse(rateParts[1]);

					int rows = DbHelper.ExecuteNonQuery(tran,CommandType.Text,updateQuery,parameters);

					// Only the STANDARD rate table is changed; a code with no row there updates
					// nothing and aborts the whole batch.
					if (rows < 1) 
					{
						throw new Exception("Unable to update rate!");
					}
				}
				tran.Commit();
				success = true;
			}
			catch (Exception) 
			{
				success = false;
				// Any failure undoes every update done so far and the method returns false instead
				// of throwing.
				if (tran != null) tran.Rollback();
			}
			finally 
			{
				// The connection is closed on both paths, after commit or rollback.
				if (conn != null) conn.Close();
			}
			return success;
		}
		#endregion
		#endregion
		#region Account Code Functions
		[WebMethod]
		public AccountCodeStructure GetAccountCodeStructure(string userid) 
		{
			AccountCodeStructure s = new AccountCodeStructure();
			// Only account structures marked as a group default for this user are read, ordered by
			// level so Levels ends up ordered by level.
			string strSQL = "SELECT C.AccountStructureName, C.AccountLevel, C.StartPosition, C.AccountLength, C.AccountDescription\r\n" +
				"FROM BRABEVIOUser U\r\n" +
				"INNER JOIN BRABEVIOUserToUserGroup G\r\n" +
				"ON U.UserID = G.UserID\r\n" +
				"INNER JOIN BRABEVIOUserGroupAccountStructure A\r\n" +
				"ON G.GroupID = A.GroupID\r\n" +
				"INNER JOIN BRABEVIOConfigAccountLevel C\r\n" +
				"ON C.AccountStructureName = A.AccountStructureName\r\n" +
				"WHERE UPPER(U.UserID) = @userid\r\n" +
				"and A.GroupDefault = 1 \r\n" +
				"ORDER BY C.AccountLevel";

			// The id is upper-cased to match UPPER(U.UserID), as in Login.
			DbParameter[] parameters = new DbParameter[1] {
																	new DbParameter("@userid",DbTypes.NVarChar, userid.ToUpper())
			                                              };
			DbDataReader r = DbHelper.ExecuteReader(ConnectionString, CommandType.Text, strSQL, parameters);
			try
			{
				while (r.Read()) {				
					// Rows from more than one default structure have their levels appended to one
					// list, and Name ends as the structure of the last row.
					if (s.Name != r.GetString(0)) {
						s.Name = r.GetString(0);
					}

					// A user with no default structure gets an empty name and no levels.
					s.Levels.Add(new AccountCodeStructureLevel(r.GetInt32(1), r.GetInt32(2),r.GetInt32(3),r.GetString(4)));
				}
			}
			finally
			{
				r.Close();
			}
			return s;
		}

		public class AccountCodeStructure 
		{
			string _name;
			AccountCodeStructureLevelList _levels;

			public AccountCodeStructure() : this("") {}
			public AccountCodeStructure(string name) 
			{
				_name = name;
				_levels = new AccountCodeStructureLevelList();
			}

			public string Name { get { return _name;} set {_name = value;}}
			public AccountCodeStructureLevelList Levels { get{ return _levels;} set{_levels = value;}}
		}

		/// <summary>
		/// A typed list over CollectionBase so Levels holds only AccountCodeStructureLevel items
		/// and serializes with that element type.
		/// </summary>
		public class AccountCodeStructureLevelList : System.Collections.CollectionBase
		{
			/// <summary>
			/// Initializes a new instance of AccountCodeStructureLevelList.
			/// </summary>
			public AccountCodeStructureLevelList()
			{
			}

			/// <summary>
			/// Gets or sets the Account Code Structure Level at the specified position.
			/// </summary>
			public AccountCodeStructureLevel this[int index]
			{
				get
				{
					// An index outside the list throws ArgumentOutOfRangeException from the
					// underlying list.
					return (AccountCodeStructureLevel) List[index];
				}
				set
				{
					List[index] = value;
				}
			}

			/// <summary>
			/// Adds an Account Code Structure Level.
			/// </summary>
			/// <param name="level">The Account Code Structure Level to add to the list.</param>
			/// <returns>The zero based position of the item in the list.</returns>
			public int Add(AccountCodeStructureLevel level)
			{
				return List.Add(level);
			}

			public int IndexOf(AccountCodeStructureLevel level)
			{
				return List.IndexOf(level);
			}

			public void Insert(int index, AccountCodeStructureLevel level)
			{
				List.Insert(index, level);
			}

			public void Remove(AccountCodeStructureLevel level)
			{
				List.Remove(level);
			}

			public bool Contains(AccountCodeStructureLevel level)
			{
				// If value is not found in the list, Contains should
				// return false.
				return List.Contains(level);
			}
		}

		/// <summary>
		/// One level of an account code: the segment of Length characters from StartPosition, with
		/// its level number and description.
		/// </summary>
		public class AccountCodeStructureLevel 
		{
			private string _description;
			private int _startPosition;
			private int _length;
			private int _level;

			public AccountCodeStructureLevel() {}
			public  AccountCodeStructureLevel(int level, int startPosition, int length, string description) 
			{
				_level = level;
				_startPosition = startPosition;
				_length = length;
				_description = description;
			}

			public string Description {get {return _description;} set {_description = value;}}
			public int StartPosition {get {return _startPosition;} set {_startPosition = value;}}
			public int Length {
				get {return _length;} set {_length = value;}}
			public int Level {get {return _level;} set {_level = value;}}
		}
		#endregion
	}
}
