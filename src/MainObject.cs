using Microsoft.ApplicationBlocks.Data;
using System.Data;

namespace Data
{
    /// <summary>
    /// Base of the library's data classes: runs their SQL on the database that the calling program names
    /// </summary>
    public class MainObject
    {
        /// <summary>
        /// The connection string of the database, set by the calling program
        /// </summary>
        public static string ConnectionString;

        /// <summary>
        /// Runs the query and returns its first table
        /// </summary>
        protected DataTable GetFromDBDataTable(string sql)
        {
            return SqlHelper.ExecuteDataset(ConnectionString, CommandType.Text, sql).Tables[0];
        }
    }
}
