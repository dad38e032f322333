namespace BRABEVIO.Database
{
	/// <summary>
	/// Provider-neutral parameter types; DbParameter maps each onto the provider's own type.
	/// </summary>
	public enum DbTypes
	{
		BFile,
		Binary,
		Bit,
		Blob,
		Byte,
		Char,
		Clob,
		Cursor,
		Date,
		DateTime,
		Decimal,
		Double,
		Empty,
		Float,
		Image,
		Int8,
		Int16,
		Int32,
		Int64,
		IntervalDayToSecond,
		IntervalYearToMonth,
		LongRaw,
		LongVarChar,
		NChar,
		NClob,
		NText,
		Number,
		NVarChar,
		Raw,
		Real,
		RowId,
		SByte,
		Text,
		Time,
		Timestamp,
		TimestampLocal,
		TimestampWithTZ,
		UInt16,
		UInt32,
		UniqueIdentifier,
		VarBinary,
		VarChar
	}
}
