/*
 * Checks that DbConnection rewrites a neutral key=value connection string into each provider's own
 * format, and that BuildConnectionString builds neutral strings either from separate parts or from
 * an OLE DB string. An unsupported type or an unrecognized OLE DB string must throw.
 */
using System;
using BRABEVIO.Database;
using Xunit;

namespace BRABEVIO.Tests
{
	public class ConnectionStringTests
	{
		[Fact]
		public void NeutralStringIsParsedAndWrittenInTheProvidersFormat()
		{
			DbConnection c = new DbConnection("type=sqlserver;server=srv,1433;userid=sa;password=pw;database=fm;schema=");
			Assert.Equal(DbConnectionTypes.SqlServer, c.Type);
			Assert.Equal("srv,1433", c.Server);
			// The type key is dropped, userid is written as user id, and the empty schema leaves
			// nothing behind.
			Assert.Equal("server=srv,1433;user id=sa;password=pw;database=fm", c.ConnectionString);
			c = new DbConnection("type=DB2;server=SAMPLE;userid=db2;password=pw;schema=FM");
			// For DB2 the server value is written as Database, and schema=FM is carried over.
			Assert.Equal("UID=db2;PWD=pw;Database=SAMPLE;schema=FM", c.ConnectionString);
			c = new DbConnection("type=Oracle;server=ORCL;userid=scott;password=tiger;schema=");
			// For Oracle the server value is written as data source.
			Assert.Equal("user id=scott;password=tiger;data source=ORCL", c.ConnectionString);
			Assert.Throws<ArgumentException>(() => new DbConnection("type=Access;server=x"));
		}

		[Fact]
		public void BuildConnectionStringChecksTheType()
		{
			// With four arguments, database and schema still appear, but empty, and the type keeps
			// the caller's casing.
			Assert.Equal("type=oracle;server=ORCL;userid=scott;password=tiger;database=;schema=", DbConnection.BuildConnectionString("oracle", "ORCL", "scott", "tiger"));
			Assert.Throws<ArgumentException>(() => DbConnection.BuildConnectionString("Access", "x", "u", "p", "d", "s"));
		}

		[Fact]
		public void OleDbStringIsMappedByProvider()
		{
			// The Provider key picks the type, and the second argument becomes the schema.
			Assert.Equal("type=SqlServer;server=127.0.0.1,1433;userid=fm;password=pw;database=fm;schema=dbo", DbConnection.BuildConnectionString("Provider=SQLOLEDB;Server=127.0.0.1,1433;UID=fm;PWD=pw;Database=fm", "dbo"));
			Assert.Equal("type=Oracle;server=ORCL;userid=scott;password=tiger;database=;schema=", DbConnection.BuildConnectionString("Provider=ORAOLEDB.ORACLE;Data Source=ORCL;User ID=scott;Password=tiger", ""));
			Assert.Equal("type=DB2;server=SAMPLE;userid=db2;password=pw;database=;schema=", DbConnection.BuildConnectionString("Provider=IBMDADB2;DSN=SAMPLE;UID=db2;PWD=pw", ""));
			// Lower-case sqloledb with only a server, and a string with no Provider key, must both
			// fail with ApplicationException rather than ArgumentException.
			Assert.Throws<ApplicationException>(() => DbConnection.BuildConnectionString("Provider=sqloledb;Server=x", ""));
			Assert.Throws<ApplicationException>(() => DbConnection.BuildConnectionString("Server=x;UID=u", ""));
		}
	}
}
