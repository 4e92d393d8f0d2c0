using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BulkDataManagement.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against the SQL Server stand-in on a port of each
    /// test's own, and reads dbo.Customers back.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly Process server;
        readonly string connectionString;

        public ProgramTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            connectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=BlogSamples;User ID=sa;Password=x";
            server = Start("SqlServer.dll " + port);
            // Its first line says that it listens.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }

        Process Start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", arguments);
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.Environment["BULKDATA_CONNECTION"] = connectionString;
            return Process.Start(info);
        }

        // Answers the program's two prompts with 3 records and the method, and returns the table.
        List<string[]> Run(string method)
        {
            using (Process program = Start("BulkDataManagement.dll"))
            {
                // The three lines answer the record count, the method choice and one further
                // prompt. Writing them all at once works because the program reads them from
                // redirected input.
                program.StandardInput.Write("3\n" + method + "\n\n");
                string output = program.StandardOutput.ReadToEnd();
                // ReadToEnd returns only once the program closes its output, so this wait of up to
                // 60 seconds catches a hang.
                Assert.True(program.WaitForExit(60000));
                Assert.Matches("Enter Number of Records to be Inserted: \n.*\nNormal Insert->1\nXML Insert->2\nSqlBulkCopy->3\nTotal elapsed time in milli seconds : [0-9]+\n", output);
            }
            List<string[]> rows = new List<string[]>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlDataReader reader = new SqlCommand("SELECT * FROM dbo.Customers", connection).ExecuteReader();
                while (reader.Read())
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetString).ToArray());
            }
            return rows;
        }

        [Fact]
        public void NormalInsertAddsEachRecord()
        {
            Assert.Equal(Enumerable.Range(0, 3).Select(n => new[] { "First Name - " + n, "Last Name - " + n, "Address1 - " + n,
                "Address2 - " + n, "City - I" + n, "State - " + n, "Country - " + n, "Zip Code - " + n }), Run("1"));
        }

        [Fact]
        public void XmlInsertAddsEachCustomerElement()
        {
            Assert.Equal(Enumerable.Range(0, 3).Select(n => new[] { "First Name - XML -" + n, "Last Name -  XML -" + n, "Address1 -  XML -" + n,
                "Address2 -  XML -" + n, "City -  XML -" + n, "State -  XML -" + n, "Country -  XML -" + n, "Zipcode -  XML -" + n }), Run("2"));
        }

        [Fact]
        public void SqlBulkCopyAddsEachRow()
        {
            Assert.Equal(Enumerable.Range(0, 3).Select(n => new[] { "First Name sc - " + n, "Last Name sc - " + n, "Address1 sc - " + n,
                "Address2 sc - " + n, "City sc - " + n, "State sc - " + n, "Country sc - " + n, "ZipCode sc - " + n }), Run("3"));
        }

        [Fact]
        public void OtherMethodAddsNothing()
        {
            // With "4", the test expects no rows to reach the table.
            Assert.Empty(Run("4"));
        }
    }
}
