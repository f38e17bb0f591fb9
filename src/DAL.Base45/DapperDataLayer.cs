using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace DAL.Base45
{
    public static class DapperDataLayer
    {
        public static int Execute(string connectionString, string sql, Dictionary<string, object> parameters = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                return connection.Execute(sql, parameters);
            }
        }

        public static List<T> Query<T>(string connectionString, string sql, Dictionary<string, object> parameters = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                return connection.Query<T>(sql, parameters).ToList();
            }
        }

        public static IEnumerable<dynamic> Query(string connectionString, string sql)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                return connection.Query(sql).ToList();
            }
        }
    }
}
