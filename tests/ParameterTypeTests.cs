/*
 * Checks how DbParameter takes its DbTypes from a value or from an explicit setting, how that maps
 * to and from System.Data.DbType, and that an unsupported DbType throws.
 */
using System;
using System.Data;
using BRABEVIO.Database;
using Xunit;

namespace BRABEVIO.Tests
{
	public class ParameterTypeTests
	{
		[Fact]
		public void TypeIsTakenFromTheValueAndMappedToDbType()
		{
			Assert.Equal(DbTypes.Int32, new DbParameter("@n", 5).DbTypes);
			Assert.Equal(DbTypes.NVarChar, new DbParameter("@s", "text").DbTypes);
			Assert.Equal(DbTypes.Decimal, new DbParameter("@d", 2.5m).DbTypes);
			Assert.Equal(DbTypes.Float, new DbParameter("@f", 2.5f).DbTypes);
			DbParameter p = new DbParameter("@p", DbTypes.Char);
			Assert.Equal(DbType.StringFixedLength, p.DbType);
			// The mapping back is not symmetric: AnsiStringFixedLength becomes VarChar, not Char.
			p.DbType = DbType.AnsiStringFixedLength;
			Assert.Equal(DbTypes.VarChar, p.DbTypes);
			Assert.Throws<NotSupportedException>(() => p.DbType = DbType.DateTimeOffset);
		}
	}
}
