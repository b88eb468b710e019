// Stand-in for the Access database engine (ACE OLE DB provider) behind System.Data.OleDb, which Mono
// does not implement. Compiled into PM25_in off Windows, it holds only the members that MyMain.cs calls
// and hands the work on to SQLite through Mono.Data.Sqlite: the Data Source of the connection string is
// the SQLite file's path, taken as it is. Every SQLite error is thrown as an OleDbException.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Date = 7
    }

    public sealed class OleDbConnection
    {
        readonly string path;
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            path = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ConnectionString);
        }

        /// <summary>Like Access, opening a database file that is not there fails; it is not created.</summary>
        public void Open()
        {
            if (!File.Exists(path))
                throw new OleDbException("Could not find file '" + Path.GetFullPath(path) + "'.");
            OleDbException.Wrap(() => { Sqlite.Open(); return 0; });
        }

        public void Close()
        {
            Sqlite.Close();
        }
    }

    public sealed class OleDbCommand
    {
        readonly SqliteCommand command = new SqliteCommand();

        public OleDbCommand()
        {
            Parameters = new OleDbParameterCollection(command.Parameters);
        }

        public OleDbCommand(string commandText, OleDbConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OleDbConnection Connection { set { command.Connection = value.Sqlite; } }
        public CommandType CommandType { set { command.CommandType = value; } }
        public string CommandText { get { return command.CommandText; } set { command.CommandText = value; } }
        public OleDbParameterCollection Parameters { get; private set; }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(OleDbException.Wrap(command.ExecuteReader));
        }

        public int ExecuteNonQuery()
        {
            return OleDbException.Wrap(command.ExecuteNonQuery);
        }
    }

    /// <summary>
    /// OleDb parameters are positional: each ? of the command text takes the parameter added in that
    /// place, so the names are not passed on.
    /// </summary>
    public sealed class OleDbParameterCollection
    {
        readonly SqliteParameterCollection parameters;

        internal OleDbParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public SqliteParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqliteParameter { Value = value };
            parameters.Add(parameter);
            return parameter;
        }

        /// <summary>OleDbType.Date, the one type that the program names, is stored as a date.</summary>
        public SqliteParameter Add(string parameterName, OleDbType oleDbType)
        {
            var parameter = new SqliteParameter(DbType.DateTime);
            parameters.Add(parameter);
            return parameter;
        }
    }

    public sealed class OleDbDataReader
    {
        readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return OleDbException.Wrap(reader.Read);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return reader.GetDateTime(ordinal);
        }

        public void Close()
        {
            reader.Close();
        }
    }

    public sealed class OleDbError
    {
        internal OleDbError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public sealed class OleDbException : Exception
    {
        internal OleDbException(string message) : base(message)
        {
            Errors = new[] { new OleDbError(message) };
        }

        public OleDbError[] Errors { get; private set; }

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException ex)
            {
                throw new OleDbException(ex.Message);
            }
        }
    }
}
