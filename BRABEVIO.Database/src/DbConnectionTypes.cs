namespace BRABEVIO.Database
{
	/// <summary>
	/// The databases a DbConnection can wrap.
	/// </summary>
	public enum DbConnectionTypes
	{
		SqlServer,
		Oracle,
		DB2
	}
}
