// Stand-in for Microsoft.ApplicationBlocks.Data, which no registry here serves: only the SqlHelper member
// that the Data library calls, running the command on SQL Server through System.Data.SqlClient.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// Runs SQL commands on SQL Server
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// Runs the command on a new connection and returns the DataSet of its results
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(commandText, connection))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                command.CommandType = commandType;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
        }
    }
}
