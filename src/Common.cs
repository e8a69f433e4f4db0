using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace ALVATIA
{
    /// <summary>
    /// Database access shared by Tables, Campos and the classes that Tables.Create writes into App_Code.
    /// The site's config names the server in its connection string "ALVATIA".
    /// </summary>
    public class Common
    {
        public static string _DBName
        {
            get { return new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ALVATIA"].ConnectionString).InitialCatalog; }
        }

        public static SqlCommand _SqlComm(string sql, CommandType type)
        {
            SqlCommand cmd = new SqlCommand(sql, new SqlConnection(ConfigurationManager.ConnectionStrings["ALVATIA"].ConnectionString));
            cmd.CommandType = type;
            return cmd;
        }

        public static void QueryExecute(SqlCommand cmd)
        {
            try
            {
                cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
            finally
            {
                QueryEnd(cmd);
            }
        }

        // The connection stays open for the reader; the caller ends it with QueryEnd.
        public static SqlDataReader QueryDataReader(SqlCommand cmd)
        {
            cmd.Connection.Open();
            return cmd.ExecuteReader();
        }

        public static void QueryEnd(SqlCommand cmd)
        {
            cmd.Connection.Close();
        }
    }
}
