using SqlServer;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// The four proof-of-life reports on example/data.sql, through the SQL Server stand-in
    /// </summary>
    public class ReportsTests
    {
        /// <summary>
        /// Being static, the server starts and the connection string is set only once for the whole
        /// class.
        /// </summary>
        private static readonly Employees employees = Connect();

        private static Employees Connect()
        {
            // Port 0 lets the system pick a free port; Start returns that port, which goes into
            // the connection string.
            int port = TdsServer.Start(0, new string[] { "Schema.sql", "data.sql" });
            MainObject.ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=sa;Initial Catalog=Program";
            return new Employees();
        }

        /// <summary>
        /// Each row as its columns' values joined by '/', dates as yyyy-MM-dd
        /// </summary>
        private static string[] Rows(DataTable table, params string[] columns)
        {
            // A value that is not a DateTime goes through invariant-culture Convert.ToString, so
            // DBNull gives empty text and a bool gives True or False. For example,
            // 103/Finance///0/Suspensos has no proof date and no valid flag.
            return table.Rows.Cast<DataRow>()
                .Select(row => string.Join("/", columns.Select(column => row[column] is DateTime ? ((DateTime)row[column]).ToString("yyyy-MM-dd") : Convert.ToString(row[column], CultureInfo.InvariantCulture))))
                .ToArray();
        }

        [Fact]
        public void ByYearCountsEachKindOfProofAndLeavesOutDeletedOnes()
        {
            DataTable table = employees.GetEmployeesProofOfLifeByYear();

            // The columns are total, pending, suspended, successful and year. In 2021 the three
            // proofs split as one pending, one suspended and one successful; in 2020 the single
            // proof is successful.
            Assert.Equal(new string[] { "1/0/0/1/2020", "3/1/1/1/2021" }, Rows(table, "total", "totalPendent", "totalSuspended", "totalSuccess", "year"));
        }

        [Fact]
        public void StatisticsCountPerDepartmentAndDayWithTotalsInsideTheRange()
        {
            DataTable table = employees.GetProofOfLifeReportStatistics(new DateTime(2021, 3, 1), new DateTime(2021, 6, 30));

            // The actual rows are sorted ordinally before the comparison, so the test does not
            // depend on the order in which the report returns them.
            Assert.Equal(new string[]
            {
                "2021-03-01/Finance/1/0/1",
                "2021-03-01/Human Resources/1/1/0",
                "2021-03-01/Total/2/1/1",
                "2021-06-10/Human Resources/1/1/0",
                "2021-06-10/Total/1/1/0",
            }, Rows(table, "day", "name", "total", "totalSuspended", "totalSuccess").OrderBy(row => row, StringComparer.Ordinal));
        }

        [Fact]
        public void ReportTakesEachActivePensionersLatestProof()
        {
            DataTable table = employees.GetProofOfLifeReport(new DateTime(2020, 1, 1), new DateTime(2021, 12, 31));

            Assert.Equal(new string[]
            {
                "101/Finance/2021-03-01/True/1/Regulares",
                "102/Human Resources/2021-05-10/True/0/Suspensos",
                "103/Finance///0/Suspensos",
            }, Rows(table, "number", "department", "dateProofOfLife", "valid", "status", "statusText"));
        }

        [Fact]
        public void ReportEmployeesFiltersByStatusZeroOrOneOnly()
        {
            DateTime startDate = new DateTime(2020, 1, 1);
            DateTime endDate = new DateTime(2021, 12, 31);

            // Status 0 keeps 102 and 103, the rows with status 0 in the report test.
            Assert.Equal(new string[] { "102", "103" }, Rows(employees.GetProofOfLifeReportEmployees(startDate, endDate, 0), "number"));
            // Status 2 is expected to keep all three rows, so it applies no filter.
            Assert.Equal(new string[] { "101", "102", "103" }, Rows(employees.GetProofOfLifeReportEmployees(startDate, endDate, 2), "number"));
        }
    }
}
