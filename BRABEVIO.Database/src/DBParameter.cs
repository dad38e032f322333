/*
 * Holds a provider-neutral parameter description and builds a SQL Server, Oracle or DB2 parameter
 * from it on request. Callers set the name, DbTypes type, size, direction and value through the
 * constructors or properties. GetBaseParameter then picks the provider class by connection type,
 * rewrites the name prefix through CleanParameterName, and converts the stored DbTypes value
 * through that provider's table. The static tables convert between DbTypes, the standard DbType
 * and each provider's type enum, and they throw NotSupportedException for any type they do not
 * list. A parameter whose type has no row in a provider's table therefore cannot be built for that
 * provider.
 */
namespace BRABEVIO.Database
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.OracleClient;
	using IBM.Data.DB2;

	/// <summary>
	/// Nothing here talks to a database: each GetBaseParameter call creates a new provider
	/// parameter from the fields as they stand at that moment.
	/// </summary>
	public sealed class DbParameter: MarshalByRefObject, IDbDataParameter, ICloneable
	{
		private string _parameterName;
		/// <summary>
		/// The only stored type. The DbType property converts to and from it on every access, while
		/// DbTypes reads and writes it directly.
		/// </summary>
		private DbTypes _type;
		private int _size;
		private ParameterDirection _direction;
		private bool _isNullable;
		private byte _precision;
		private byte _scale;
		private string _sourceColumn;
		private DataRowVersion _sourceVersion;
		private object _value;
		/// <summary>
		/// No constructor takes this flag, so it stays false until the SourceColumnNullMapping
		/// property is assigned.
		/// </summary>
		private bool _sourceColumnNullMapping;

		
		

		/// <summary>
		/// Returns null for any connection type other than the three handled ones. It throws
		/// NotSupportedException when the stored type has no entry in the chosen provider's table;
		/// for example, DbTypes.Bit fails for both Oracle and DB2.
		/// </summary>
		internal IDbDataParameter GetBaseParameter(DbConnectionTypes connectionType) 
		{
			// A command builder's null-check parameter carries 1 when the column's value is null.
			object value = _sourceColumnNullMapping ? (object)(_value == null || _value == DBNull.Value ? 1 : 0) : _value;
			if (connectionType == DbConnectionTypes.SqlServer)
			{
				// CleanParameterName leaves SQL Server names exactly as given, so any prefix must
				// already be part of _parameterName.
				return new SqlParameter(CleanParameterName(_parameterName, connectionType),
					GetSqlType(_type), _size,
					_direction, _isNullable, _precision, _scale,
					_sourceColumn, _sourceVersion, value);
			}
			else if (connectionType == DbConnectionTypes.Oracle)
			{
				// Oracle gets ':'-prefixed names, so a name written as '@id' is sent as ':id'.
				return new OracleParameter(CleanParameterName(_parameterName, connectionType), 
					GetOracleType(_type), _size,
					_direction, _isNullable, _precision, _scale,
					_sourceColumn, _sourceVersion, value);
			}
			else if (connectionType == DbConnectionTypes.DB2)
			{

				// DB2 gets the name with one leading '@' removed, so '@id' is sent as 'id'.
				return new DB2Parameter(CleanParameterName(_parameterName, connectionType),
					GetDB2Type(_type), _size,
					_direction, _isNullable, _precision, _scale,
					_sourceColumn, _sourceVersion, value);
			}
				
			// Callers receive null rather than an exception for an unhandled connection type and
			// must check for it.
			return null;
		}

		/// <summary>
		/// With Oracle an unset name is sent as just ':', because CleanParameterName prefixes the
		/// empty string.
		/// </summary>
		public DbParameter()
			:this("", DbTypes.VarChar, 0, ParameterDirection.Input,
			false, 0, 0, "", DataRowVersion.Current, null)
		{
		}

		public DbParameter(string parameterName, DbTypes dbType)
			:this(parameterName, dbType, 0, ParameterDirection.Input,
			false, 0, 0, "", DataRowVersion.Current, null)
		{
		}

		/// <summary>
		/// The type is inferred from the value's runtime type through GetTypeFromValue. For
		/// example, a string gives DbType.String and so NVarChar. A long gives Int64, which the
		/// Oracle table lacks, so that parameter can be built for SQL Server or DB2 but throws for
		/// Oracle.
		/// </summary>
		public DbParameter(string parameterName, object value)
			:this(parameterName, GetTypeFromValue(value), 0, ParameterDirection.Input,
			false, 0, 0, "", DataRowVersion.Current, value)
		{
		}

		public DbParameter(string parameterName, DbTypes dbType, object value)
			:this(parameterName, dbType, 0, ParameterDirection.Input,
			false, 0, 0, "", DataRowVersion.Current, value)
		{
		}

		public DbParameter(string parameterName, DbTypes dbType, int size,
			object value)
			:this(parameterName, dbType, size, ParameterDirection.Input,
			false, 0, 0, "", DataRowVersion.Current, value)
		{
		}

		/// <summary>
		/// Stores every argument as given, with no checks. A null parameterName makes
		/// GetBaseParameter throw NullReferenceException for Oracle or DB2 when the name's prefix
		/// is tested.
		/// </summary>
		public DbParameter(string parameterName, DbTypes dbType, int size,
			ParameterDirection direction, bool isNullable, 
			byte precision, byte scale, 
			string sourceColumn, DataRowVersion sourceVersion,
			object value)
		{
			this._parameterName = parameterName;
			this._type = dbType;
			this._size = size;
			this._direction = direction;
			this._isNullable = isNullable;
			this._precision = precision;
			this._scale = scale;
			this._sourceColumn = sourceColumn;
			this._sourceVersion = sourceVersion;
			this._value = value;
		}

		private string CleanParameterName(string name, DbConnectionTypes conType)
		{
			if (conType == DbConnectionTypes.Oracle)
			{
				if (name.StartsWith("@"))
					name = ":" + name.Substring(1);
				if (!name.StartsWith(":"))
					name = ":" + name;
			}
			else if (conType == DbConnectionTypes.DB2)
			{
				if (name.StartsWith("@"))
					name = name.Substring(1);
			}
			return name;
		}

		/// <summary>
		/// Builds a throwaway SqlParameter so that SqlClient's own value-to-type inference chooses
		/// the type, then maps its DbType into DbTypes. Any inferred DbType without a case in
		/// GetDbTypes raises NotSupportedException here, so the constructor that calls this fails
		/// too.
		/// </summary>
		internal static DbTypes GetTypeFromValue(object value)
		{
			// use SqlParameter to get type
			SqlParameter p = new SqlParameter("test", value);
			return GetDbTypes(p.DbType);
		}

		/// <summary>
		/// Several DbType values collapse onto one DbTypes value: AnsiString and
		/// AnsiStringFixedLength both give VarChar, and Object gives Binary. The original DbType
		/// therefore cannot be recovered from the result. Values with no case, such as
		/// DateTimeOffset or Xml, throw.
		/// </summary>
		internal static DbTypes GetDbTypes(DbType type)
		{
			switch (type)
			{
				case DbType.AnsiString:
					return DbTypes.VarChar;
				case DbType.AnsiStringFixedLength:
					return DbTypes.VarChar;
				case DbType.Binary:
					return DbTypes.Binary;
				case DbType.Boolean:
					return DbTypes.Bit;
				case DbType.Byte:
					return DbTypes.Byte;
				case DbType.Currency:
					return DbTypes.Double;
				case DbType.Date:
					return DbTypes.Date;
				case DbType.DateTime:
					return DbTypes.DateTime;
				case DbType.Decimal:
					return DbTypes.Decimal;
				case DbType.Double:
					return DbTypes.Double;
				case DbType.Guid:
					return DbTypes.UniqueIdentifier;
				case DbType.Int16:
					return DbTypes.Int16;
				case DbType.Int32:
					return DbTypes.Int32;
				case DbType.Int64:
					return DbTypes.Int64;
				case DbType.Object:
					return DbTypes.Binary;
				case DbType.SByte:
					return DbTypes.SByte;
				// Single maps to Float here, while GetDbType maps Float to Decimal; the two tables
				// are not inverses of each other.
				case DbType.Single:
					return DbTypes.Float;
				case DbType.String:
					return DbTypes.NVarChar;
				case DbType.StringFixedLength:
					return DbTypes.NChar;
				case DbType.Time:
					return DbTypes.Time;
				case DbType.UInt16:
					return DbTypes.UInt16;
				case DbType.UInt32:
					return DbTypes.UInt32;
				case DbType.UInt64:
					return DbTypes.Int64;
				case DbType.VarNumeric:
					return DbTypes.Number;
			}
			throw new NotSupportedException("Data type is not supported.");
		}

		/// <summary>
		/// Backs the DbType property getter. Provider-specific kinds with no standard counterpart
		/// fall back to broad DbType values: Clob, Cursor, LongRaw and NClob read as Object, and
		/// the three timestamp kinds read as Time.
		/// </summary>
		internal static DbType GetDbType(DbTypes type)
		{
			switch (type)
			{
				case DbTypes.BFile:
					return DbType.Binary;
				case DbTypes.Binary:
					return DbType.Binary;
				case DbTypes.Bit:
					return DbType.Boolean;
				case DbTypes.Blob:
					return DbType.Binary;
				case DbTypes.Byte:
					return DbType.Byte;
				case DbTypes.Char:
					return DbType.StringFixedLength;
				case DbTypes.Clob:
					return DbType.Object;
				case DbTypes.Cursor:
					return DbType.Object;
				case DbTypes.Date:
					return DbType.Date;
				case DbTypes.DateTime:
					return DbType.DateTime;
				case DbTypes.Decimal:
					return DbType.Decimal;
				case DbTypes.Double:
					return DbType.Double;
				case DbTypes.Empty:
					return DbType.Object;
				case DbTypes.Float:
					return DbType.Decimal;
				case DbTypes.Image:
					return DbType.Object;
				case DbTypes.Int8:
					return DbType.SByte;
				case DbTypes.Int16:
					return DbType.Int16;
				case DbTypes.Int32:
					return DbType.Int32;
				case DbTypes.Int64:
					return DbType.Int64;
				case DbTypes.IntervalDayToSecond:
					return DbType.DateTime;
				case DbTypes.IntervalYearToMonth:
					return DbType.Date;
				case DbTypes.LongRaw:
					return DbType.Object;
				case DbTypes.LongVarChar:
					return DbType.String;
				case DbTypes.NChar:
					return DbType.StringFixedLength;
				case DbTypes.NClob:
					return DbType.Object;
				case DbTypes.NText:
					return DbType.String;
				case DbTypes.Number:
					return DbType.VarNumeric;
				case DbTypes.NVarChar:
					return DbType.String;
				case DbTypes.Raw:
					return DbType.Binary;
				case DbTypes.Real:
					return DbType.Decimal;
				case DbTypes.RowId:
					return DbType.Int32;
				case DbTypes.SByte:
					return DbType.SByte;
				case DbTypes.Text:
					return DbType.String;
				case DbTypes.Time:
					return DbType.Time;
				case DbTypes.Timestamp:
					return DbType.Time;
				case DbTypes.TimestampLocal:
					return DbType.Time;
				case DbTypes.TimestampWithTZ:
					return DbType.Time;
				case DbTypes.UInt16:
					return DbType.UInt16;
				case DbTypes.UInt32:
					return DbType.UInt32;
				case DbTypes.UniqueIdentifier:
					return DbType.Guid;
				case DbTypes.VarBinary:
					return DbType.Binary;
				case DbTypes.VarChar:
					return DbType.String;
			}
			throw new NotSupportedException("Data type is not supported.");

		}


		/// <summary>
		/// Decimal and Number both become OracleType.Number. Kinds such as Bit, Binary, Date,
		/// Image, Int64 and UniqueIdentifier have no case and throw.
		/// </summary>
		internal static OracleType GetOracleType(DbTypes type)
		{
			switch (type)
			{
				case DbTypes.BFile:
					return OracleType.BFile;
				case DbTypes.Blob:
					return OracleType.Blob;
				case DbTypes.Byte:
					return OracleType.Byte;
				case DbTypes.Char:
					return OracleType.Char;
				case DbTypes.Clob:
					return OracleType.Clob;
				case DbTypes.Cursor:
					return OracleType.Cursor;
				case DbTypes.DateTime:
					return OracleType.DateTime;
				case DbTypes.Decimal:
					return OracleType.Number;
				case DbTypes.Double:
					return OracleType.Double;
				case DbTypes.Float:
					return OracleType.Float;
				case DbTypes.Int16:
					return OracleType.Int16;
				case DbTypes.Int32:
					return OracleType.Int32;
				case DbTypes.IntervalDayToSecond:
					return OracleType.IntervalDayToSecond;
				case DbTypes.IntervalYearToMonth:
					return OracleType.IntervalYearToMonth;
				case DbTypes.LongRaw:
					return OracleType.LongRaw;
				case DbTypes.LongVarChar:
					return OracleType.LongVarChar;
				case DbTypes.NChar:
					return OracleType.NChar;
				case DbTypes.NClob:
					return OracleType.NClob;
				case DbTypes.Number:
					return OracleType.Number;
				case DbTypes.NVarChar:
					return OracleType.NVarChar;
				case DbTypes.Raw:
					return OracleType.Raw;
				case DbTypes.RowId:
					return OracleType.RowId;
				case DbTypes.SByte:
					return OracleType.SByte;
				case DbTypes.Timestamp:
					return OracleType.Timestamp;
				case DbTypes.TimestampLocal:
					return OracleType.TimestampLocal;
				case DbTypes.TimestampWithTZ:
					return OracleType.TimestampWithTZ;
				case DbTypes.UInt16:
					return OracleType.UInt16;
				case DbTypes.UInt32:
					return OracleType.UInt32;
				case DbTypes.VarChar:
					return OracleType.VarChar;

			}
			throw new NotSupportedException("Data type is not supported.");
		}


		/// <summary>
		/// Double and Float both become SqlDbType.Float. Kinds such as Blob, Clob, Number, Date and
		/// Time have no case and throw.
		/// </summary>
		internal static SqlDbType GetSqlType(DbTypes type)
		{
			switch (type)
			{
				case DbTypes.Binary:
					return SqlDbType.Binary;
				case DbTypes.Bit:
					return SqlDbType.Bit;
				case DbTypes.Char:
					return SqlDbType.Char;
				case DbTypes.DateTime:
					return SqlDbType.DateTime;
				case DbTypes.Decimal:
					return SqlDbType.Decimal;
				case DbTypes.Double:
					return SqlDbType.Float;
				case DbTypes.Float:
					return SqlDbType.Float;
				case DbTypes.Image:
					return SqlDbType.Image;
				case DbTypes.Int32:
					return SqlDbType.Int;
				case DbTypes.Int64:
					return SqlDbType.BigInt;
				case DbTypes.NChar:
					return SqlDbType.NChar;
				case DbTypes.NText:
					return SqlDbType.NText;
				case DbTypes.NVarChar:
					return SqlDbType.NVarChar;
				case DbTypes.Real:
					return SqlDbType.Real;
				case DbTypes.Int8:
					return SqlDbType.TinyInt;
				case DbTypes.Int16:
					return SqlDbType.SmallInt;
				case DbTypes.Text:
					return SqlDbType.Text;
				case DbTypes.Timestamp:
					return SqlDbType.Timestamp;
				case DbTypes.UniqueIdentifier:
					return SqlDbType.UniqueIdentifier;
				case DbTypes.VarBinary:
					return SqlDbType.VarBinary;
				case DbTypes.VarChar:
					return SqlDbType.VarChar;
			}
			throw new NotSupportedException("Data type is not supported.");

		}


		/// <summary>
		/// The narrowest table. NVarChar is sent as DB2 VarChar, and both DateTime and Timestamp
		/// become DB2 Timestamp. Unlisted kinds such as Bit, Int8, Date or UniqueIdentifier throw.
		/// </summary>
		internal static DB2Type GetDB2Type(DbTypes type)
		{
			switch (type)
			{
				case DbTypes.Binary:
					return DB2Type.Binary;
				case DbTypes.Blob:
					return DB2Type.Blob;
				case DbTypes.Char:
					return DB2Type.Char;
				case DbTypes.DateTime:
					return DB2Type.Timestamp;
				case DbTypes.Decimal:
					return DB2Type.Decimal;
				case DbTypes.Double:
					return DB2Type.Double;
				case DbTypes.Float:
					return DB2Type.Float;
				case DbTypes.Int16:
					return DB2Type.SmallInt;
				case DbTypes.Int32:
					return DB2Type.Integer;
				case DbTypes.Int64:
					return DB2Type.BigInt;
				case DbTypes.NVarChar:
					return DB2Type.VarChar;
				case DbTypes.Real:
					return DB2Type.Real;
				case DbTypes.Timestamp:
					return DB2Type.Timestamp;
				case DbTypes.VarBinary:
					return DB2Type.VarBinary;
				case DbTypes.VarChar:
					return DB2Type.VarChar;
			}
			throw new NotSupportedException("Data type is not supported.");

		}


		public ParameterDirection Direction
		{
			get { return this._direction; }
			set { this._direction = value; }
		}

		/// <summary>
		/// Goes through two tables, so the value read back can differ from the one set. Setting
		/// AnsiString stores VarChar, which reads back as String.
		/// </summary>
		public DbType DbType
		{
			get { return GetDbType(this._type); }
			set { this._type = GetDbTypes(value); }
		}

		/// <summary>
		/// Sets the neutral type directly, without any table. This is the only way to reach kinds
		/// such as Cursor or Clob, because no DbType value maps to them.
		/// </summary>
		public DbTypes DbTypes 
		{
			get { return this._type; }
			set { this._type = value; }
		}

		public object Value
		{
			get { return this._value; }
			set { this._value = value; }
		}

		public bool IsNullable
		{
			get { return this._isNullable; }
			set { this._isNullable = value; }
		}

		public DataRowVersion SourceVersion
		{
			get { return this._sourceVersion; }
			set { this._sourceVersion = value; }
		}

		public string ParameterName
		{
			get { return this._parameterName; }
			set { this._parameterName = value; }
		}

		public string SourceColumn
		{
			get { return this._sourceColumn; }
			set { this._sourceColumn = value; }
		}

		public byte Precision
		{
			get { return this._precision; }
			set { this._precision = value; }
		}

		public byte Scale
		{
			get { return this._scale; }
			set { this._scale = value; }
		}

		public int Size
		{
			get { return this._size; }
			set { this._size = value; }
		}

		public bool SourceColumnNullMapping
		{
			get { return this._sourceColumnNullMapping; }
			set { this._sourceColumnNullMapping = value; }
		}

		#region ICloneable Members

		/// <summary>
		/// The clone refers to the same Value object as the original; only the parameter's own
		/// fields are new.
		/// </summary>
		public object Clone() 
		{
			DbParameter p = new DbParameter(this._parameterName, this._type, this._size,
				this._direction, this._isNullable, this._precision, this._scale,
				this._sourceColumn, this._sourceVersion, this._value);
			// Copied after construction because the full constructor has no argument for it.
			// Without this line the clone would lose the null-mapping flag.
			p._sourceColumnNullMapping = this._sourceColumnNullMapping;
			return p;

		}

		#endregion
	}
}
