/*
 * Keeps an ordered list of DbParameter objects for a command, reachable by position or by name.
 * Every name lookup goes through FindParamByName, which compares names without regard to case and
 * returns the first match. The string indexer's setter replaces that match or appends, and the
 * integer indexer returns null instead of throwing when out of range.
 */
namespace BRABEVIO.Database
{
	using System;
	using System.Collections;
	using System.Data;

	public class DbParameterCollection: CollectionBase, System.Data.IDataParameterCollection
	{
		private DbCommand parentCommand = null;

		internal DbParameterCollection(DbCommand command) 
		{
			parentCommand = command;
		}

		public DbParameter Add(string parameterName, DbTypes dbType, 
			int size, object value)
		{
			return Add(new DbParameter(parameterName, dbType, size, value));
		}

		public DbParameter Add(string parameterName, DbTypes dbType, object value)
		{
			return Add(new DbParameter(parameterName, dbType, value));
		}

		public DbParameter Add(string parameterName, object value)
		{
			return Add(new DbParameter(parameterName, value));
		}

		public DbParameter Add(string parameterName, DbTypes dbType)
		{
			return Add(new DbParameter(parameterName, dbType));
		}

		public DbParameter Add(string parameterName, DbTypes dbType, int size)
		{
			return Add(new DbParameter(parameterName, dbType, size, null));
		}
		
		public DbParameter Add(string parameterName, DbTypes dbType, int size, string sourceColumn)
		{
			return Add(new DbParameter(parameterName, dbType, size, ParameterDirection.Input,
				false, 0, 0, sourceColumn, DataRowVersion.Current, null));
		}



		/// <summary>
		/// Adds without checking for a duplicate name. Two entries can then share a name, and name
		/// lookups see only the earlier one.
		/// </summary>
		public DbParameter Add(DbParameter value) 
		{
			this.InnerList.Add(value);
			return value;
		}

		/// <summary>
		/// Rejects only non-null objects of another type, so null is accepted. Returns the new
		/// index; for example, with two items already present it returns 2.
		/// </summary>
		public int Add(object value) 
		{
			if (value != null && !(value is DbParameter))
				throw new System.ArgumentException("Invalid object type.", "value");

			this.InnerList.Add(value);

			return this.Count - 1;
		}

		private int FindParamByName(string name)
		{		
			int counter = this.InnerList.Count;
			for(int j = 0; j < counter; j++)
			{
				// The comparison ignores case, so '@ID' and '@id' match. The cast requires each
				// stored item to be a DbParameter.
				if (String.Compare(((DbParameter)this.InnerList[j]).ParameterName, name, true) == 0)
					return j;
			}
			return -1;
		}


		#region IDataParameterCollection Members

		/// <summary>
		/// Gives code written against IDataParameterCollection the same lookup. The setter's cast
		/// throws InvalidCastException for a value that is not a DbParameter.
		/// </summary>
		object IDataParameterCollection.this[string parameterName]
		{
			get { return this[parameterName]; }
			set { this[parameterName] = (DbParameter)value; }
		}

		public DbParameter this[string parameterName]
		{
			get 
			{ 
				int index = FindParamByName(parameterName);
				if (index == -1)
					return null;
				else
					return (DbParameter)this.InnerList[index];
			}
			// When no name matches, the value is appended without checking that its own
			// ParameterName equals parameterName.
			set 
			{ 
				int index = FindParamByName(parameterName);
				if (index == -1)
					this.InnerList.Add(value);
				else
					this.InnerList[index] = value;
			}
		}
		public DbParameter this[int index]
		{
			get
			{
				// An out-of-range index gives null, whereas the wrapped list's own indexer would
				// throw.
				if (index < 0 || index >= this.InnerList.Count)
					return null;
				
				return (DbParameter)this.InnerList[index];
			}
			set
			{
				if ( value == null )
					throw new ArgumentNullException(); 
				// Any index at or past the end appends. Setting index 10 on a three-item list puts
				// the parameter at index 3, and a negative index throws from the list.
				if (index >= this.InnerList.Count)
					this.InnerList.Add(value);
				else
					this.InnerList[index]= value;
			}
		}

		public void CopyTo( int index, Array array, int arrayIndex, int count )
		{
			this.InnerList.CopyTo( index, array, arrayIndex, count );
		}

		public void CopyTo( Array array )
		{
			this.InnerList.CopyTo( array );
		}

		public void CopyTo( Array array, int arrayIndex )
		{
			this.InnerList.CopyTo( array, arrayIndex );
		}

		public void Insert(int index, object item) 
		{
			this.InnerList.Insert(index, item);
		}

		public void Remove(object item) 
		{
			this.InnerList.Remove(item);
		}
		
		/// <summary>
		/// Removes only the first name match and does nothing when no name matches.
		/// </summary>
		public void RemoveAt(string parameterName) 
		{
			int index = FindParamByName(parameterName);
			if (index != -1)
				this.InnerList.RemoveAt(index);
		}

		/// <summary>
		/// Matches by Equals, which DbParameter does not override, so only the same instance is
		/// found.
		/// </summary>
		public bool Contains(object item)
		{
			return this.InnerList.Contains(item);
		}

		public bool Contains(string parameterName)
		{
			int index = FindParamByName(parameterName);
			return (index != -1);
		}

		public int IndexOf(object item)
		{
			return this.InnerList.IndexOf(item);
		}

		public int IndexOf(string parameterName)
		{
			return FindParamByName(parameterName);
		}


		#endregion

	}
}
