// Stand-in for Microsoft.ApplicationBlocks.Data (not served by any registry here):
// the two SqlHelper members that SiteUserToken calls, handed on to PostgreSQL through Npgsql.
using System.Data;
using System.Data.SqlClient;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            using (var command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            using (var command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                return command.ExecuteScalar();
            }
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            connection.Open();
            var command = new NpgsqlCommand(commandText, connection) { CommandType = commandType };
            foreach (SqlParameter parameter in commandParameters)
            {
                // Only name and value are copied, so Direction is ignored and no output value
                // returns to the caller's SqlParameter, unlike SqlHelper, which attaches the
                // parameters themselves.
                command.Parameters.AddWithValue(parameter.ParameterName.TrimStart('@'), parameter.Value);
            }
            return command;
        }
    }
}
