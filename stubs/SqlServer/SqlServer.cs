// Stand-in for SQL Server, which can't be had on these machines: a small TDS 7.4 server that
// Mono's SqlClient talks to as to SQL Server. Each request is handed on to PostgreSQL through
// Npgsql, which does the real work; this file only translates the wire format.
// It serves what the project sends: login, "use [db]", SQL batches, sp_executesql with typed
// parameters, transactions, errors and notices, and the schema requests of SqlCommandBuilder.
// Usage: mono SqlServer.exe [port]   (default 1433; PostgreSQL is asked on localhost, PGPORT or 5432)
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using Npgsql.Schema;
using StatementType = Npgsql.StatementType;
using NpgsqlTypes;

public class SqlServer
{
	public static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
		// Only the loopback address is bound, so only clients on this machine can connect, whereas
		// SQL Server's TCP listener can be reached from other hosts.
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("SQL Server stand-in listening on port {0}", port);
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			Thread t = new Thread(new Session(client).Run);
			t.IsBackground = true;
			t.Start();
		}
	}
}

public class Session
{
	const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
	const ushort MORE = 0x01, ERROR = 0x02, COUNT = 0x10, ATTN = 0x20;
	internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

	TcpClient _client;
	Stream _stream;
	NpgsqlConnection _pg;
	MemoryStream _out = new MemoryStream();
	BinaryWriter _w;
	bool _fmtOnly, _browse;
	long _transaction;

	public Session(TcpClient client)
	{
		_client = client;
		_stream = client.GetStream();
		_w = new BinaryWriter(_out, Encoding.Unicode);
	}

	public void Run()
	{
		try
		{
			byte type, status;
			byte[] data;
			while ((data = ReadMessage(out type, out status)) != null)
			{
				if ((status & 0x08) != 0)
				{
					ResetConnection();
				}
				switch (type)
				{
					case 0x12: PreLogin(); break;
					case 0x10: Login(data); break;
					case 0x01: Batch(Encoding.Unicode.GetString(data, SkipHeaders(data), data.Length - SkipHeaders(data))); break;
					case 0x03: Rpc(new Reader(data, SkipHeaders(data))); break;
					case 0x0E: TransactionRequest(new Reader(data, SkipHeaders(data))); break;
					// An attention is answered with DONE and its attention flag but cancels
					// nothing. Requests are handled one at a time, so it is read only after the
					// previous reply was sent, while SQL Server stops the request that is still
					// running.
					case 0x06: Done(DONE, ATTN, 0, 0); break;
				}
				Send();
			}
		}
		catch (IOException)
		{
		}
		finally
		{
			if (_pg != null)
			{
				_pg.Dispose();
			}
			_client.Close();
		}
	}

	#region Packets
	byte[] ReadMessage(out byte type, out byte status)
	{
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		do
		{
			if (!ReadFully(header))
			{
				type = status = 0;
				return null;
			}
			type = header[0];
			status = header[1];
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			if (!ReadFully(body))
			{
				return null;
			}
			message.Write(body, 0, body.Length);
		} while ((header[1] & 0x01) == 0);
		return message.ToArray();
	}

	bool ReadFully(byte[] buffer)
	{
		for (int read = 0, n; read < buffer.Length; read += n)
		{
			if ((n = _stream.Read(buffer, read, buffer.Length - read)) <= 0)
			{
				return false;
			}
		}
		return true;
	}

	void Send()
	{
		byte[] data = _out.ToArray();
		_out.SetLength(0);
		byte packetId = 1;
		for (int pos = 0; pos < data.Length || pos == 0; packetId++)
		{
			// Packets are always at most 4096 bytes with their header, and no packet size is ever
			// announced, whereas SQL Server agrees the size with the client at login.
			int length = Math.Min(4088, data.Length - pos);
			byte[] header = { 0x04, (byte)(pos + length >= data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId, 0 };
			_stream.Write(header, 0, 8);
			_stream.Write(data, pos, length);
			pos += length;
			if (length == 0)
			{
				break;
			}
		}
	}

	static int SkipHeaders(byte[] data)
	{
		return BitConverter.ToInt32(data, 0);
	}
	#endregion

	#region Login
	void PreLogin()
	{
		// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator
		byte[] options = { 0x00, 6, 0x01, 1, 0x02, 1, 0x03, 4, 0x04, 1 };
		byte[] values = { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
		int offset = options.Length / 2 * 5 + 1;
		for (int i = 0; i < options.Length; i += 2)
		{
			_w.Write(options[i]);
			_w.Write(BigEndian(offset));
			_w.Write(BigEndian(options[i + 1]));
			offset += options[i + 1];
		}
		_w.Write((byte)0xFF);
		_w.Write(values);
	}

	static ushort BigEndian(int value)
	{
		return (ushort)((value & 0xFF) << 8 | (value >> 8 & 0xFF));
	}

	static string LoginField(byte[] data, int at)
	{
		return Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
	}

	void Login(byte[] data)
	{
		string user = LoginField(data, 40);
		byte[] password = new byte[BitConverter.ToUInt16(data, 46) * 2];
		for (int i = 0; i < password.Length; i++)
		{
			int b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
			password[i] = (byte)(b >> 4 | b << 4);
		}
		string database = LoginField(data, 68);
		NpgsqlConnectionStringBuilder b2 = new NpgsqlConnectionStringBuilder();
		b2.Host = "localhost";
		b2.Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432");
		b2.Username = user;
		b2.Password = Encoding.Unicode.GetString(password);
		// An empty database name falls back to the user's name, not, as in SQL Server, to the
		// login's default database.
		b2.Database = database == "" ? user : database;
		try
		{
			_pg = new NpgsqlConnection(b2.ConnectionString);
			_pg.Notice += delegate(object sender, NpgsqlNoticeEventArgs e) { Message(0xAB, 0, 0, e.Notice.MessageText); };
			_pg.Open();
		}
		catch (Exception e)
		{
			_pg = null;
			Message(0xAA, 18456, 14, string.Format("Login failed for user '{0}'. {1}", user, e.Message));
			Done(DONE, ERROR, 0, 0);
			return;
		}
		EnvChange(1, B(_pg.Database), B("master"));
		EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
		byte[] name = B("SQL Server");
		_w.Write((byte)0xAD);
		_w.Write((ushort)(10 + name.Length));
		_w.Write((byte)1);
		_w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
		_w.Write(name);
		_w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
		Done(DONE, 0, 0, 0);
	}

	/// <summary>
	/// Only an open transaction and the FMTONLY and NO_BROWSETABLE options are reset; SQL Server's
	/// reset also drops temporary objects and restores other session settings.
	/// </summary>
	void ResetConnection()
	{
		if (_transaction != 0)
		{
			NonQuery("ROLLBACK");
			_transaction = 0;
		}
		_fmtOnly = _browse = false;
	}
	#endregion

	#region Tokens
	/// <summary>
	/// A B_VARCHAR: its length in characters, then UCS-2.
	/// </summary>
	static byte[] B(string s)
	{
		return new byte[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
	}

	void EnvChange(byte type, byte[] newValue, byte[] oldValue)
	{
		_w.Write((byte)0xE3);
		_w.Write((ushort)(1 + newValue.Length + oldValue.Length));
		_w.Write(type);
		_w.Write(newValue);
		_w.Write(oldValue);
	}

	void Done(byte token, ushort status, ushort command, long count)
	{
		_w.Write(token);
		_w.Write(status);
		_w.Write(command);
		_w.Write(count);
	}

	/// <summary>
	/// An ERROR (0xAA) or INFO (0xAB) token.
	/// </summary>
	void Message(byte token, int number, byte severity, string text)
	{
		byte[] server = B("SQL Server");
		_w.Write(token);
		_w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + server.Length + 1 + 4));
		_w.Write(number);
		// State and line number are always 1, where SQL Server reports the actual state and the
		// line in the batch.
		_w.Write((byte)1);
		_w.Write(severity);
		_w.Write((ushort)text.Length);
		_w.Write(Encoding.Unicode.GetBytes(text));
		_w.Write(server);
		_w.Write((byte)0);
		_w.Write(1);
	}
	#endregion

	#region Requests
	static readonly Regex SetOption = new Regex(@"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase);
	static readonly Regex Use = new Regex(@"^\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);

	void Batch(string text)
	{
		Match use = Use.Match(text);
		if (use.Success)
		{
			_pg.ChangeDatabase(use.Groups[1].Value);
			EnvChange(1, B(_pg.Database), B(""));
			Done(DONE, 0, 0, 0);
			return;
		}
		// The options hold for the statement that they stand before, and stay set for the next
		// requests until they are turned off.
		bool fmtOnly = _fmtOnly, browse = _browse;
		foreach (Match m in SetOption.Matches(text))
		{
			bool on = m.Groups[2].Value.ToUpper() == "ON";
			if (m.Groups[1].Value.ToUpper() == "FMTONLY")
			{
				fmtOnly |= on;
				_fmtOnly = on;
			}
			else
			{
				browse |= on;
				_browse = on;
			}
		}
		text = SetOption.Replace(text, "");
		if (text.Trim() == "")
		{
			Done(DONE, 0, 0, 0);
			return;
		}
		Execute(text, new List<NpgsqlParameter>(), false, fmtOnly, browse);
	}

	void Rpc(Reader r)
	{
		ushort nameLength = r.UInt16();
		string name = nameLength == 0xFFFF ? "#" + r.UInt16() : r.Unicode(nameLength);
		r.UInt16();
		// Only sp_executesql, by name or by its procedure id, is served; any other procedure gets
		// error 2812 here, while SQL Server runs it if it exists.
		if (name != "#10" && name.ToLower() != "sp_executesql")
		{
			Message(0xAA, 2812, 16, string.Format("Could not find stored procedure '{0}'.", name));
			Done(DONEPROC, ERROR, 0, 0);
			return;
		}
		string sql = null;
		List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
		for (int i = 0; r.More; i++)
		{
			string parameterName = r.Unicode(r.Byte());
			r.Byte();
			NpgsqlParameter p = r.Parameter();
			if (i == 0)
			{
				sql = (string)p.Value;
			}
			else if (i > 1)
			{
				p.ParameterName = parameterName.TrimStart('@');
				parameters.Add(p);
			}
		}
		Execute(sql, parameters, true, _fmtOnly, _browse);
	}

	void TransactionRequest(Reader r)
	{
		ushort request = r.UInt16();
		byte[] descriptor = BitConverter.GetBytes(_transaction);
		byte[] none = { 0 };
		byte[] old = new byte[] { 8 }.Concat(descriptor).ToArray();
		if (request == 5)
		{
			NonQuery("BEGIN");
			_transaction = DateTime.Now.Ticks;
			EnvChange(8, new byte[] { 8 }.Concat(BitConverter.GetBytes(_transaction)).ToArray(), none);
		}
		else if (request == 7 || request == 8)
		{
			NonQuery(request == 7 ? "COMMIT" : "ROLLBACK");
			_transaction = 0;
			EnvChange((byte)(request == 7 ? 9 : 10), none, old);
		}
		// Requests other than begin, commit and rollback, such as save points, are acknowledged
		// with DONE and change nothing, unlike SQL Server, which carries them out.
		Done(DONE, 0, 0, 0);
	}

	void NonQuery(string sql)
	{
		using (NpgsqlCommand c = new NpgsqlCommand(sql, _pg))
		{
			c.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Runs the text on PostgreSQL, with [name] quoting made PostgreSQL quoting and len( made
	/// length(, and writes each result, the row counts and any error.
	/// </summary>
	void Execute(string sql, List<NpgsqlParameter> parameters, bool rpc, bool fmtOnly, bool browse)
	{
		byte inner = rpc ? DONEINPROC : DONE;
		ushort status = 0;
		sql = Regex.Replace(sql, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLower() + "\"");
		sql = Regex.Replace(sql, @"\blen\(", "length(", RegexOptions.IgnoreCase);
		try
		{
			using (NpgsqlCommand c = new NpgsqlCommand(sql, _pg))
			{
				c.Parameters.AddRange(parameters.ToArray());
				CommandBehavior behavior = fmtOnly ? CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo : browse ? CommandBehavior.KeyInfo : CommandBehavior.Default;
				using (NpgsqlDataReader reader = c.ExecuteReader(behavior))
				{
					do
					{
						if (reader.FieldCount > 0)
						{
							long rows = new Result(reader, fmtOnly || browse).Write(_w, browse, fmtOnly);
							Done(inner, (ushort)(MORE | COUNT), 0xC1, rows);
						}
					} while (reader.NextResult());
					reader.Close();
					foreach (NpgsqlStatement s in reader.Statements.Where(s => s.StatementType != StatementType.Select))
					{
						ushort command = (ushort)(s.StatementType == StatementType.Insert ? 0xC3 : s.StatementType == StatementType.Delete ? 0xC4 : 0xC5);
						Done(inner, (ushort)(MORE | COUNT), command, (long)s.Rows);
					}
				}
			}
		}
		catch (Exception e)
		{
			PostgresException pe = e as PostgresException;
			// Every failure is reported as error 50000 at severity 16 with PostgreSQL's text,
			// whatever the cause; SQL Server gives each error its own number and severity.
			Message(0xAA, 50000, 16, pe != null ? pe.MessageText : e.Message);
			status = ERROR;
		}
		if (rpc)
		{
			_w.Write((byte)0x79);
			_w.Write(0);
		}
		Done(rpc ? DONEPROC : DONE, status, 0, 0);
	}
	#endregion
}

/// <summary>
/// Reads the fields of a request: integers little-endian, text UCS-2.
/// </summary>
public class Reader
{
	byte[] _data;
	int _pos;

	public Reader(byte[] data, int pos)
	{
		_data = data;
		_pos = pos;
	}

	public bool More
	{
		get { return _pos < _data.Length; }
	}

	public byte Byte()
	{
		return _data[_pos++];
	}

	public ushort UInt16()
	{
		_pos += 2;
		return BitConverter.ToUInt16(_data, _pos - 2);
	}

	public byte[] Bytes(int n)
	{
		byte[] b = new byte[n];
		Array.Copy(_data, _pos, b, 0, n);
		_pos += n;
		return b;
	}

	public string Unicode(int chars)
	{
		return Encoding.Unicode.GetString(Bytes(chars * 2));
	}

	/// <summary>
	/// A USHORT-length value, or a PLP value where the type's maximum length is 0xFFFF.
	/// </summary>
	byte[] Variable(ushort maxLength)
	{
		if (maxLength != 0xFFFF)
		{
			ushort length = UInt16();
			return length == 0xFFFF ? null : Bytes(length);
		}
		ulong total = BitConverter.ToUInt64(Bytes(8), 0);
		if (total == ulong.MaxValue)
		{
			return null;
		}
		MemoryStream value = new MemoryStream();
		for (int chunk; (chunk = BitConverter.ToInt32(Bytes(4), 0)) > 0; )
		{
			value.Write(Bytes(chunk), 0, chunk);
		}
		return value.ToArray();
	}

	/// <summary>
	/// An RPC parameter's TYPE_INFO and value, as an Npgsql parameter.
	/// </summary>
	public NpgsqlParameter Parameter()
	{
		byte type = Byte();
		NpgsqlParameter p = new NpgsqlParameter();
		object value;
		switch (type)
		{
			case 0xE7:
			case 0xEF:
			case 0xA7:
			case 0xAF:
			{
				ushort max = UInt16();
				Bytes(5);
				byte[] b = Variable(max);
				// varchar, not text, so a char(n) column compares without its trailing blanks
				p.NpgsqlDbType = NpgsqlDbType.Varchar;
				value = b == null ? null : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(b);
				break;
			}
			case 0xA5:
			case 0xAD:
				p.NpgsqlDbType = NpgsqlDbType.Bytea;
				value = Variable(UInt16());
				break;
			case 0x6A:
			case 0x6C:
			{
				Bytes(2);
				byte scale = Byte();
				byte length = Byte();
				p.NpgsqlDbType = NpgsqlDbType.Numeric;
				value = null;
				if (length > 0)
				{
					bool positive = Byte() == 1;
					byte[] m = Bytes(length - 1).Concat(new byte[] { 0 }).ToArray();
					value = (decimal)new BigInteger(m) / (decimal)BigInteger.Pow(10, scale) * (positive ? 1 : -1);
				}
				break;
			}
			default:
			{
				// A NULL still sets the type, from the type's maximum length.
				byte max = Byte();
				byte length = Byte();
				object fixedValue = Fixed(type, length == 0 ? new byte[max] : Bytes(length), p);
				value = length == 0 ? null : fixedValue;
				break;
			}
		}
		p.Value = value ?? DBNull.Value;
		return p;
	}

	/// <summary>
	/// The value of a fixed-length nullable type (INTN, BITN, FLTN, DATETIMN, GUID), whose
	/// PostgreSQL type is set on the parameter.
	/// </summary>
	static object Fixed(byte type, byte[] b, NpgsqlParameter p)
	{
		switch (type)
		{
			case 0x26:
				p.NpgsqlDbType = b.Length == 8 ? NpgsqlDbType.Bigint : b.Length == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
				return b.Length == 8 ? BitConverter.ToInt64(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : b.Length == 2 ? BitConverter.ToInt16(b, 0) : (object)(short)b[0];
			case 0x68:
				p.NpgsqlDbType = NpgsqlDbType.Boolean;
				return b[0] != 0;
			case 0x6D:
				p.NpgsqlDbType = b.Length == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
				return b.Length == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
			case 0x6F:
				p.NpgsqlDbType = NpgsqlDbType.Timestamp;
				if (b.Length == 4)
				{
					return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
				}
				return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
			case 0x24:
				p.NpgsqlDbType = NpgsqlDbType.Uuid;
				return new Guid(b);
		}
		throw new NotSupportedException(string.Format("TDS type 0x{0:X2} is not supported.", type));
	}
}

/// <summary>
/// One result set of PostgreSQL, read whole, and written as COLMETADATA, TABNAME and COLINFO in
/// browse mode, and ROW tokens.
/// </summary>
public class Result
{
	Type[] _types;
	string[] _names;
	byte[] _scales;
	bool[] _long;
	List<object[]> _rows = new List<object[]>();
	IList<NpgsqlDbColumn> _schema;

	public Result(NpgsqlDataReader reader, bool schema)
	{
		int n = reader.FieldCount;
		_types = new Type[n];
		_names = new string[n];
		_scales = new byte[n];
		_long = new bool[n];
		for (int i = 0; i < n; i++)
		{
			_types[i] = reader.GetFieldType(i);
			_names[i] = reader.GetName(i);
		}
		if (schema)
		{
			_schema = reader.GetColumnSchema();
			for (int i = 0; i < n; i++)
			{
				_scales[i] = (byte)(_schema[i].NumericScale ?? 0);
			}
		}
		while (reader.Read())
		{
			object[] row = new object[n];
			for (int i = 0; i < n; i++)
			{
				// Values of types outside Types are sent as their text, and their columns go out
				// as nvarchar, where SQL Server sends each column in its own type.
				row[i] = reader.IsDBNull(i) ? null : Array.IndexOf(Types, _types[i]) < 0 ? reader.GetValue(i).ToString() : reader.GetValue(i);
				if (row[i] is decimal)
				{
					_scales[i] = Math.Max(_scales[i], (byte)(decimal.GetBits((decimal)row[i])[3] >> 16 & 0xFF));
				}
				_long[i] |= row[i] is string && ((string)row[i]).Length > 4000 || row[i] is byte[] && ((byte[])row[i]).Length > 8000;
			}
			_rows.Add(row);
		}
	}

	static readonly Type[] Types = { typeof(short), typeof(int), typeof(long), typeof(decimal), typeof(DateTime), typeof(bool), typeof(double), typeof(float), typeof(Guid), typeof(byte[]), typeof(string) };
	static readonly byte[] TdsTypes = { 0x26, 0x26, 0x26, 0x6A, 0x6F, 0x68, 0x6D, 0x6D, 0x24, 0xA5, 0xE7 };
	static readonly byte[] Sizes = { 2, 4, 8, 17, 8, 1, 8, 4, 16, 0, 0 };

	int Kind(int column)
	{
		int k = Array.IndexOf(Types, _types[column]);
		return k < 0 ? Types.Length - 1 : k;
	}

	public long Write(BinaryWriter w, bool browse, bool fmtOnly)
	{
		int n = _types.Length;
		w.Write((byte)0x81);
		w.Write((ushort)n);
		for (int i = 0; i < n; i++)
		{
			int k = Kind(i);
			// Columns are nullable but where a schema request is told otherwise: SqlClient reads
			// the values of a column that is not nullable as fixed-length.
			bool identity = _schema != null && _schema[i].IsAutoIncrement == true;
			bool notNull = fmtOnly && _schema[i].AllowDBNull == false;
			w.Write(0);
			w.Write((ushort)((notNull ? 0 : 0x0001) | 0x0008 | (identity ? 0x0010 : 0)));
			w.Write(TdsTypes[k]);
			if (TdsTypes[k] == 0xA5 || TdsTypes[k] == 0xE7)
			{
				w.Write((ushort)(_long[i] ? 0xFFFF : 8000));
				if (TdsTypes[k] == 0xE7)
				{
					w.Write(Session.Collation);
				}
			}
			else
			{
				w.Write(Sizes[k]);
				if (TdsTypes[k] == 0x6A)
				{
					// Precision is always 38 here, not the column's declared precision as SQL
					// Server gives it.
					w.Write((byte)38);
					w.Write(_scales[i]);
				}
			}
			WriteName(w, _names[i]);
		}
		if (browse)
		{
			WriteBrowseInfo(w);
		}
		foreach (object[] row in _rows)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < n; i++)
			{
				WriteValue(w, i, row[i]);
			}
		}
		return _rows.Count;
	}

	static void WriteName(BinaryWriter w, string name)
	{
		w.Write((byte)name.Length);
		w.Write(Encoding.Unicode.GetBytes(name));
	}

	/// <summary>
	/// TABNAME names the base tables; COLINFO gives each column its table, its base name and
	/// whether it is a key, as SqlCommandBuilder reads them.
	/// </summary>
	void WriteBrowseInfo(BinaryWriter w)
	{
		List<string> tables = _schema.Where(s => s.BaseTableName != null).Select(s => s.BaseTableName).Distinct().ToList();
		MemoryStream tabname = new MemoryStream();
		BinaryWriter t = new BinaryWriter(tabname);
		foreach (string table in tables)
		{
			t.Write((byte)1);
			t.Write((ushort)table.Length);
			t.Write(Encoding.Unicode.GetBytes(table));
		}
		w.Write((byte)0xA4);
		w.Write((ushort)tabname.Length);
		w.Write(tabname.ToArray());
		MemoryStream colinfo = new MemoryStream();
		BinaryWriter c = new BinaryWriter(colinfo);
		for (int i = 0; i < _schema.Count; i++)
		{
			NpgsqlDbColumn column = _schema[i];
			int table = column.BaseTableName == null ? 0 : tables.IndexOf(column.BaseTableName) + 1;
			bool different = table != 0 && column.BaseColumnName != _names[i];
			c.Write((byte)(i + 1));
			c.Write((byte)table);
			c.Write((byte)((table == 0 ? 0x04 : 0) | (column.IsKey == true ? 0x08 : 0) | (different ? 0x20 : 0)));
			if (different)
			{
				WriteName(c, column.BaseColumnName);
			}
		}
		w.Write((byte)0xA5);
		w.Write((ushort)colinfo.Length);
		w.Write(colinfo.ToArray());
	}

	void WriteValue(BinaryWriter w, int column, object value)
	{
		int k = Kind(column);
		byte type = TdsTypes[k];
		if (type == 0xA5 || type == 0xE7)
		{
			byte[] b = value == null ? null : type == 0xE7 ? Encoding.Unicode.GetBytes((string)value) : (byte[])value;
			if (_long[column])
			{
				w.Write(b == null ? ulong.MaxValue : (ulong)b.Length);
				if (b != null)
				{
					if (b.Length > 0)
					{
						w.Write(b.Length);
						w.Write(b);
					}
					w.Write(0);
				}
			}
			else
			{
				w.Write((ushort)(b == null ? 0xFFFF : b.Length));
				if (b != null)
				{
					w.Write(b);
				}
			}
			return;
		}
		if (value == null)
		{
			w.Write((byte)0);
			return;
		}
		w.Write(Sizes[k]);
		switch (k)
		{
			case 0: w.Write((short)value); break;
			case 1: w.Write((int)value); break;
			case 2: w.Write((long)value); break;
			case 3:
			{
				decimal d = (decimal)value;
				int[] bits = decimal.GetBits(d);
				BigInteger m = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0]) * BigInteger.Pow(10, _scales[column] - (bits[3] >> 16 & 0xFF));
				byte[] b = m.ToByteArray();
				w.Write((byte)(d < 0 ? 0 : 1));
				w.Write(b.Concat(new byte[16]).Take(16).ToArray());
				break;
			}
			case 4:
			{
				DateTime t = (DateTime)value;
				w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
				w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
				break;
			}
			case 5: w.Write((bool)value); break;
			case 6: w.Write((double)value); break;
			case 7: w.Write((float)value); break;
			case 8: w.Write(((Guid)value).ToByteArray()); break;
		}
	}
}
