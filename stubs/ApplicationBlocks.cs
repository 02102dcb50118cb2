// Stand-in for Microsoft's Data Access Application Block: the calls of src/SqlHelper.cs.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public class SqlHelper
    {
        #region 方法
        private static T Run<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            SqlCommand command = new SqlCommand(commandText, new SqlConnection(connectionString)) { CommandType = commandType };
            // Null parameter values are sent unchanged here, unlike the library, which sets null
            // input values to DBNull.Value.
            command.Parameters.AddRange(commandParameters ?? new SqlParameter[0]);
            T result = default;
            try
            {
                command.Connection.Open();
                return result = execute(command);
            }
            finally
            {
                if (!(result is SqlDataReader))
                    command.Connection.Dispose();
            }
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Run(connectionString, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Run(connectionString, commandType, commandText, commandParameters, command => command.ExecuteScalar());
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            DataSet dataSet = new DataSet();
            Run(connectionString, commandType, commandText, commandParameters, command => new SqlDataAdapter(command).Fill(dataSet));
            return dataSet;
        }

        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Run(connectionString, commandType, commandText, commandParameters, command => command.ExecuteReader(CommandBehavior.CloseConnection));
        }
        #endregion
    }
}
