// Stand-in for the OLE DB providers that check_avira_smc opens: Microsoft.Jet.OLEDB.4.0 (an
// Access file) and SQLOLEDB (a catalog on SQL Server). Neither they nor SQL Server run here, and
// Mono's System.Data.OleDb is not implemented, so these classes hand the SQL on to
// Mono.Data.Sqlite, on a SQLite file made from stubs/events.sql. Only the members that the
// program calls are here.
extern alias SystemData;

using System.IO;
using Mono.Data.Sqlite;
using SystemData::System.Data.Common;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        private SqliteConnection connection;

        public string ConnectionString { get; set; }

        // Jet: Data Source is the file. SQLOLEDB: the server's stand-in is a folder, Data Source
        // (SERVER\INSTANCE) the folder and Initial Catalog the file in it. A file that is not
        // there fails here, as with Jet, and is not created.
        public void Open()
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder();
            settings.ConnectionString = ConnectionString;
            string file = (string)settings["Data Source"];

            if (string.Equals((string)settings["Provider"], "SQLOLEDB", StringComparison.OrdinalIgnoreCase))
            {
                file = Path.Combine(file.Replace('\\', Path.DirectorySeparatorChar), (string)settings["Initial Catalog"]);
            }

            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = file;
            sqlite.FailIfMissing = true;
            connection = new SqliteConnection(sqlite.ConnectionString);
            connection.Open();
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(connection.CreateCommand());
        }

        public void Close()
        {
            connection.Close();
        }
    }

    public class OleDbCommand
    {
        private readonly SqliteCommand command;

        internal OleDbCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText
        {
            get
            {
                return command.CommandText;
            }
            set
            {
                command.CommandText = value;
            }
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(command.ExecuteReader());
        }
    }

    public class OleDbDataReader
    {
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get
            {
                return reader[name];
            }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public int GetInt32(int ordinal)
        {
            return reader.GetInt32(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return reader.IsDBNull(ordinal);
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
