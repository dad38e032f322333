using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;
using IBM.Data.DB2;

namespace BRABEVIO.Database
{
	/// <summary>
	/// Adapter typed to the neutral DbCommand wrapper. Its command properties hide the base-class
	/// properties and keep their own fields.
	/// </summary>
	public sealed class DbDataAdapter : System.Data.Common.DbDataAdapter, IDbDataAdapter, ICloneable
	{
		#region Private Variables
		private DbCommand _cmdDelete;
		private DbCommand _cmdInsert;
		private DbCommand _cmdSelect;
		private DbCommand _cmdUpdate;
		/// <summary>
		/// The keys are static and unique per event, so handlers are stored in the component's
		/// shared Events list and not in delegate fields.
		/// </summary>
		private static readonly object EventRowUpdated = new object();
		private static readonly object EventRowUpdating = new object();
		#endregion

		#region Constructors
		public DbDataAdapter()
		{
			GC.SuppressFinalize(this);
		}

		//public constructors
		/// <summary>
		/// Initializes a new instance of the DbDataAdapter class.
		/// </summary>
		/// <param name="selectCommand">A DbCommand that is a SELECT statement or stored procedure name and is set as the SelectCommand property of the DataAdapter.</param>
		public DbDataAdapter(DbCommand selectCommand)
		{
			GC.SuppressFinalize(this);
			_cmdSelect = selectCommand;
		}

		/// <summary>
		/// Initializes a new instance of the DbDataAdapter class with the specified SelectCommand.
		/// </summary>
		/// <param name="selectCommandText">A String that is a SQL SELECT statement or stored procedure to be used by the SelectCommand property of the DataAdapter.</param>
		/// <param name="selectConnection">A DbConnection that represents the connection.</param>
		public DbDataAdapter(string selectCommandText, DbConnection selectConnection)
		{
			GC.SuppressFinalize(this);
			_cmdSelect = new DbCommand(selectCommandText, selectConnection);
		}

		/// <summary>
		/// Initializes a new instance of the DbDataAdapter class with the specified SelectCommand.
		/// </summary>
		/// <param name="selectCommandText">A String that is a SQL SELECT statement or stored procedure to be used by the SelectCommand property of the DataAdapter.</param>
		/// <param name="selectConnectionString">A String that is the connection string.</param>
		public DbDataAdapter(string selectCommandText, string selectConnectionString)
		{
			GC.SuppressFinalize(this);
			_cmdSelect = new DbCommand(selectCommandText, new DbConnection(selectConnectionString));
		}

		//private copy constructor
		private DbDataAdapter(DbDataAdapter adapter) : base(adapter)
		{
		}
		#endregion

		public event DbRowUpdatedEventHandler RowUpdated
		{
			add
			{
				Events.AddHandler(EventRowUpdated, value);
			}
			remove
			{
				Events.RemoveHandler(EventRowUpdated, value);
			}
		}
		public event DbRowUpdatingEventHandler RowUpdating
		{
			add
			{
				Events.AddHandler(EventRowUpdating, value);
			}
			remove
			{
				Events.RemoveHandler(EventRowUpdating, value);
			}
		}
		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			DbRowUpdatedEventHandler handler = (DbRowUpdatedEventHandler)Events[EventRowUpdated];
			// Handlers run only for the neutral event args produced by the Create overrides below.
			// Args of any other type are dropped without notice.
			if ((null != handler) && (value is DbRowUpdatedEventArgs))
			{
				handler(this, (DbRowUpdatedEventArgs)value);
			}
		}
		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			DbRowUpdatingEventHandler handler = (DbRowUpdatingEventHandler)Events[EventRowUpdating];
			if ((null != handler) && (value is DbRowUpdatingEventArgs))
			{
				handler(this, (DbRowUpdatingEventArgs)value);
			}
		}
		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new DbRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}
		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new DbRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}
		public DbCommand DeleteCommand
		{
			get
			{
				return _cmdDelete;
			}
			set
			{
				_cmdDelete = value;
			}
		}
		public DbCommand InsertCommand
		{
			get
			{
				return _cmdInsert;
			}
			set
			{
				_cmdInsert = value;
			}
		}
		public DbCommand SelectCommand
		{
			get
			{
				return _cmdSelect;
			}
			set
			{
				_cmdSelect = value;
			}
		}
		public DbCommand UpdateCommand
		{
			get
			{
				return _cmdUpdate;
			}
			set
			{
				_cmdUpdate = value;
			}
		}
		IDbCommand IDbDataAdapter.DeleteCommand
		{
            get
            {
                return _cmdDelete;
            }
			set
			{
				// Setting an IDbCommand that is not a DbCommand wrapper throws
				// InvalidCastException.
				_cmdDelete = (DbCommand)value;
			}
		}
		IDbCommand IDbDataAdapter.InsertCommand
		{
            get
            {
                return _cmdInsert;
            }
            set
            {
				_cmdInsert = (DbCommand)value;
			}
		}
		IDbCommand IDbDataAdapter.SelectCommand
		{
            get
            {
                return _cmdSelect;
            }
            set
            {
				_cmdSelect = (DbCommand)value;
			}
		}
		IDbCommand IDbDataAdapter.UpdateCommand
		{
            get
            {
                return _cmdUpdate;
            }
			set
			{
				_cmdUpdate = (DbCommand)value;
			}
		}
		public int Fill(DataSet dataSet, IDataReader dataReader)
		{
			// Uses "Table" as the name of the default table, the same name the base adapter gives
			// unnamed results. The zero start record and zero max records read every row.
			return Fill(dataSet, "Table", dataReader, 0, 0);
		}
		#region ICloneable Members

		object ICloneable.Clone()
		{
			// The base copy constructor copies the base state only. The command fields here are
			// left null in the clone.
			return new DbDataAdapter(this);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// The adapter owns its commands and disposes them. A command shared with another adapter
		/// is disposed here too.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_cmdDelete != null)
				{
					_cmdDelete.Dispose();
					_cmdDelete = null;
				}
				if (_cmdInsert != null)
				{
					_cmdInsert.Dispose();
					_cmdInsert = null;
				}
				if (_cmdSelect != null)
				{
					_cmdSelect.Dispose();
					_cmdSelect = null;
				}
				if (_cmdUpdate != null)
				{
					_cmdUpdate.Dispose();
					_cmdUpdate = null;
				}
			}
			base.Dispose(disposing);
		}

		#endregion
	}

}
