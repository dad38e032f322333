using System.Data;
using System.Data.OleDb; 
namespace BRABEVIO.Database
{
	/// <summary>
	/// This class cam be used by other classes to retieve data without
	/// having to directly wotk with DAAB.
	/// </summary> 
	public class Data
	{
		public Data()
		{ 
		}

		private static string ConnectionString
		{
			// Reads the connection string from application state on every access. This needs a
			// current HTTP context and a "DBconn" entry; if either is missing, a
			// NullReferenceException is thrown.
			get { return System.Web.HttpContext.Current.Application["DBconn"].ToString(); } 
		}

		/// <summary>
		/// This function uses user_id and password_hash to query the database for a user's information. 
		/// </summary>
		/// <param name="userid">Name of the user trying to login</param>
		/// <param name="passwordHash">Hashed value of the password entered</param>
		/// <returns>DataSet containing user information</returns>
		public static DataSet BRABEVIOUser(string userid, int passwordHash)
		{
			// OleDb parameter markers are positional, so the parameters must be added in the same
			// order as the '?' markers. The parameter names are not used for matching.
			string sqlQuery = "select * from BRABEVIOUser where userid = ? and password = ?"; 

			OleDbParameter[] parameters = new OleDbParameter[2]; 
			parameters[0] = new OleDbParameter("userid", OleDbType.VarChar, 20); 
			// The password hash is sent as a 4-byte integer to match the int argument. Sizes 20
			// and 50 should match the column definitions.
			parameters[1] = new OleDbParameter("password", OleDbType.Integer, 4); 
			
			parameters[0].Value = userid; 
			parameters[1].Value = passwordHash; 

			return OleDbHelper.ExecuteDataset(ConnectionString, CommandType.Text, sqlQuery, parameters); 
		} 

		/// <summary>
		/// This function uses domainusername to query the database for a user's information. 
		/// </summary>
		/// <param name="domainusername">Name of the username</param>
		/// <returns>DataSet containing user information</returns>
		public static DataSet BRABEVIOUser(string domainusername)
		{
			string sqlQuery = "select * from BRABEVIOUser where domainusername = ?"; 

			OleDbParameter[] parameters = new OleDbParameter[1]; 
			parameters[0] = new OleDbParameter("domainusername", OleDbType.VarChar, 50); 
			
			parameters[0].Value = domainusername; 

			return OleDbHelper.ExecuteDataset(ConnectionString, CommandType.Text, sqlQuery, parameters); 
		} 

	} 
} 
