/*
 * Command-line runner for the Data library's proof-of-life reports. It sets the shared connection
 * string and reads the start and end dates in the invariant culture. It then prints each Employees
 * report in turn: a header line, then one indented line per row.
 */
using Data;
using System;
using System.Data;
using System.Globalization;

namespace Example
{
    /// <summary>
    /// Prints the four proof-of-life reports. Arguments: connection string, start date, end date, status
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // MainObject's queries read this static field, so it has to be set before the first
            // report runs.
            MainObject.ConnectionString = args[0];
            DateTime startDate = DateTime.Parse(args[1], CultureInfo.InvariantCulture);
            DateTime endDate = DateTime.Parse(args[2], CultureInfo.InvariantCulture);
            Employees employees = new Employees();
            Print("GetEmployeesProofOfLifeByYear", employees.GetEmployeesProofOfLifeByYear());
            Print("GetProofOfLifeReportStatistics", employees.GetProofOfLifeReportStatistics(startDate, endDate));
            Print("GetProofOfLifeReport", employees.GetProofOfLifeReport(startDate, endDate));
            Print("GetProofOfLifeReportEmployees", employees.GetProofOfLifeReportEmployees(startDate, endDate, int.Parse(args[3])));
        }

        private static void Print(string report, DataTable table)
        {
            Console.WriteLine(report);
            foreach (DataRow row in table.Rows)
            {
                // string.Join turns a DBNull value into empty text, so a null column leaves
                // nothing between its two separators.
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            }
        }
    }
}
