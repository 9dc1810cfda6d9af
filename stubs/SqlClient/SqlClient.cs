// Stand-in for System.Data.SqlClient: SQL Server can't be had here, so these few members hand the
// SQL text and its parameters, unchanged, to the MariaDB server on this machine through MySqlConnector.
using System.Data.Common;
using System.IO;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        /// <summary>
        /// Data Source "." is the local server, reached over its socket; Integrated Security is the
        /// current OS user; the database is named after the AttachDbFilename file (gemini.mdf -> gemini).
        /// </summary>
        public SqlConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string host = Convert.ToString(given["Data Source"]).Split('\\')[0];
            string file = Convert.ToString(given["AttachDbFilename"]);
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
            {
                Server = host == "." ? "/run/mysqld/mysqld.sock" : host,
                ConnectionProtocol = host == "." ? MySqlConnectionProtocol.UnixSocket : MySqlConnectionProtocol.Sockets,
                Database = Path.GetFileNameWithoutExtension(file.Substring(file.LastIndexOf('\\') + 1)),
                UserID = Environment.UserName,
            };
            Inner = new MySqlConnection(builder.ConnectionString);
        }

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlCommand
    {
        internal readonly MySqlCommand Inner;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            Inner = new MySqlCommand(commandText, connection.Inner);
        }

        public MySqlParameterCollection Parameters => Inner.Parameters;
    }

    public static class SqlParameterCollectionExtensions
    {
        /// <summary>A parameter whose value is set later; MariaDB takes its type from that value.</summary>
        public static MySqlParameter Add(this MySqlParameterCollection parameters, string parameterName, SqlDbType dbType)
            => parameters.Add(new MySqlParameter { ParameterName = parameterName });
    }

    public sealed class SqlDataAdapter
    {
        private readonly MySqlDataAdapter inner;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            inner = new MySqlDataAdapter(selectCommand.Inner);
        }

        public int Fill(DataSet dataSet, string srcTable) => inner.Fill(dataSet, srcTable);
    }
}
