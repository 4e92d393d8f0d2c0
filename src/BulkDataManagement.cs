/*
 * Writes customer rows to SQL Server in one of three ways that differ in round trips: one
 * stored-procedure call per customer, one call carrying many customers as a single XML string, or
 * one SqlBulkCopy stream of a whole DataTable. Each method opens and disposes its own connection
 * or copier, so the methods share no state and can be called in any order.
 */
using System.Data;
using System.Data.SqlClient;

namespace BulkDataManagement
{
    public class BulkDataManagement
    {
        public static void AddCustomer(string strConnectionString, string firstname, string lastname, string address1, string address2,
            string city, string state, string country, string zipcode)
        {
            // A new connection is opened for every call, so N customers cost N opens and N round
            // trips; if the call throws, the using block still closes the connection.
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("Customers_Insert", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add(new SqlParameter("@firstname", firstname));
                cmd.Parameters.Add(new SqlParameter("@lastname", lastname));
                cmd.Parameters.Add(new SqlParameter("@address1", address1));
                cmd.Parameters.Add(new SqlParameter("@address2", address2));
                cmd.Parameters.Add(new SqlParameter("@city", city));
                cmd.Parameters.Add(new SqlParameter("@state", state));
                cmd.Parameters.Add(new SqlParameter("@country", country));
                cmd.Parameters.Add(new SqlParameter("@zipcode", zipcode));

                cmd.ExecuteNonQuery();
            }

        }

        public static void AddCustomerWithXML(string strConnectionString, string customerxml)
        {
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("Customer_Insert_XML", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                // The whole document travels in this one VarChar parameter, so any number of
                // customers costs a single call.
                SqlParameter param = new SqlParameter("@customerxml", SqlDbType.VarChar);
                param.Value = customerxml;
                cmd.Parameters.Add(param);

                cmd.ExecuteNonQuery();
            }
        }

        public static void CustomersBulkCopy(string connectionstring, DataTable dtCustomers)
        {
            // No column mappings are set, so columns are paired with dbo.Customers by position,
            // and TableLock holds a bulk update lock for the copy.
            using (SqlBulkCopy bulkcopy = new SqlBulkCopy(connectionstring, SqlBulkCopyOptions.TableLock))
            {
                bulkcopy.DestinationTableName = "dbo.Customers";
                bulkcopy.WriteToServer(dtCustomers);
            }
        }
    }
}
