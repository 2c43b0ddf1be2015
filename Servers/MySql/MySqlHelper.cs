using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;


namespace SensorHub.Servers.MySql
{
    /// <summary>
    /// Runs SQL against the database of the "MySql" connection string. Each call opens its own
    /// connection and closes it before returning; values go only as the given parameters.
    /// </summary>
    public static class MySqlHelper
    {
        /// <summary>
        /// Runs a query and returns its result sets, the first as Tables[0].
        /// </summary>
        public static DataSet GetDataSet(string sql, MySqlParameter[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(getConnectionString()))
            using (MySqlCommand cmd = createCommand(conn, sql, parameters))
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
        }

        /// <summary>
        /// Runs an INSERT, UPDATE, DELETE or DDL statement and returns the number of rows it
        /// affected.
        /// </summary>
        public static int ExecuteNonQuery(string sql, MySqlParameter[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(getConnectionString()))
            using (MySqlCommand cmd = createCommand(conn, sql, parameters))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        private static MySqlCommand createCommand(MySqlConnection conn, string sql, MySqlParameter[] parameters)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            if (parameters != null)
            {
                foreach (MySqlParameter parameter in parameters)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
            return cmd;
        }

        private static string getConnectionString()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["MySql"];
            if (settings == null || String.IsNullOrEmpty(settings.ConnectionString))
            {
                throw new ConfigurationErrorsException("connection string \"MySql\" is missing from the configuration file");
            }
            return settings.ConnectionString;
        }
    }
}
