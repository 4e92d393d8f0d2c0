/*
 * Times one of three ways of inserting a user-chosen number of generated customers through
 * BulkDataManagement. Each generator builds every field from its loop counter, so record i carries
 * i in each value, and hands the result to the matching insert method. The stopwatch starts only
 * after both inputs are read, so the printed time covers building the data plus the database work.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Data;

namespace BulkDataManagement
{
    class Program
    {
        /// <summary>
        /// Read once when the class is initialised; if BULKDATA_CONNECTION is unset, the built-in
        /// string after ?? is used.
        /// </summary>
        static string connectionString = Environment.GetEnvironmentVariable("BULKDATA_CONNECTION") ?? "Data Source=dbserver.example\\SQLINSTANCE;Initial Catalog=BlogSamples;User ID=sa;Password=<password>";

        static void Main(string[] args)
        {
            Stopwatch stopWatch = new Stopwatch();

            Console.WriteLine("Enter Number of Records to be Inserted: ");
            // int.Parse throws on text that is not a whole number, ending the program before
            // timing. A count of zero or less runs no loop iterations, but the XML and bulk paths
            // still make their single call.
            int num = int.Parse(Console.ReadLine());

            Console.WriteLine("Enter Which Method to Execute \nNormal Insert->1\nXML Insert->2\nSqlBulkCopy->3");

            int nOption = int.Parse(Console.ReadLine());
            stopWatch.Start();
            // An option other than 1, 2 or 3 runs no insert, so the printed time is near zero.
            if (nOption == 1)
                Customer_Insert(num);
            else if (nOption == 2)
                Customer_XML_Insert(num);
            else if (nOption == 3)
                Customer_Insert_With_SqlBulkCopy(num);


            stopWatch.Stop();

            Console.WriteLine("Total elapsed time in milli seconds : " + stopWatch.ElapsedMilliseconds.ToString());

            // Waits for Enter so the console stays open to show the result.
            Console.ReadLine();
        }

        static void Customer_Insert(int num)
        {
            // Each record is a separate AddCustomer call, so this path makes num connections and
            // procedure calls.
            for (int nCntr = 0; nCntr < num; nCntr++)
                BulkDataManagement.AddCustomer(connectionString, "First Name - " + nCntr, "Last Name - " + nCntr,
                  "Address1 - " + nCntr, "Address2 - " + nCntr, "City - I" + nCntr,
                  "State - " + nCntr, "Country - " + nCntr, "Zip Code - " + nCntr);
        }

        static void Customer_XML_Insert(int num)
        {
            StringBuilder sb = new StringBuilder();

            // Every customer becomes one self-closed Customer element with its fields as
            // attributes under a single Root. For num = 2 the string holds two such elements and
            // reaches the server in one call.
            sb.Append("<Root>");
            for (int nCntr = 0; nCntr < num; nCntr++)
            {
                sb.Append("<Customer firstname='First Name - XML -" + nCntr + "' ");
                sb.Append("lastname='Last Name -  XML -" + nCntr + "' ");
                sb.Append("address1='Address1 -  XML -" + nCntr + "' ");
                sb.Append("address2='Address2 -  XML -" + nCntr + "' ");
                sb.Append("city='City -  XML -" + nCntr + "' ");
                sb.Append("state='State -  XML -" + nCntr + "' ");
                sb.Append("country='Country -  XML -" + nCntr + "' ");
                sb.Append("zipcode='Zipcode -  XML -" + nCntr + "' />");
            }
            sb.Append("</Root>");

            BulkDataManagement.AddCustomerWithXML(connectionString, sb.ToString());
        }

        static void Customer_Insert_With_SqlBulkCopy(int num)
        {
            DataTable dtCustomers = new DataTable("Customers");

            // The eight string columns are added in the order dbo.Customers is expected to have,
            // because the bulk copy pairs them by position.
            DataColumn column = new DataColumn("FirstName");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("LastName");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("Address1");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("Address2");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("City");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("State");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("Country");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            column = new DataColumn("ZipCode");
            column.DataType = System.Type.GetType("System.String");
            dtCustomers.Columns.Add(column);

            for (int nCntr = 0; nCntr < num; nCntr++)
            {
                DataRow row = dtCustomers.NewRow();

                row["FirstName"] = "First Name sc - " + nCntr;
                row["LastName"] = "Last Name sc - " + nCntr;
                row["Address1"] = "Address1 sc - " + nCntr;
                row["Address2"] = "Address2 sc - " + nCntr;
                row["City"] = "City sc - " + nCntr;
                row["State"] = "State sc - " + nCntr;
                row["Country"] = "Country sc - " + nCntr;
                row["ZipCode"] = "ZipCode sc - " + nCntr;

                // Rows build up in memory until the loop ends, so the whole set exists on the
                // client before the single WriteToServer call.
                dtCustomers.Rows.Add(row);
            }

            BulkDataManagement.CustomersBulkCopy(connectionString, dtCustomers);
        }
    }
}
