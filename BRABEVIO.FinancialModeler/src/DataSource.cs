using System.Web;
using BRABEVIO.Database;

namespace BRABEVIO.Objects
{
	/// <summary>
	/// Where the web application's data lives.
	/// </summary>
	public sealed class DataSource
	{
		private DataSource()
		{
		}

		/// <summary>
		/// The OLE DB connection string that Global puts in Application["DBconn"], in the neutral
		/// format of DbConnection.
		/// </summary>
		public static string GetWebConnectionString()
		{
			return DbConnection.BuildConnectionString(HttpContext.Current.Application["DBconn"].ToString(), "");
		}
	}
}
