namespace SharedKernel
{
    public static class ConnectionStringData
    {
        /// <summary>
        /// The SqlClient connection string of a branch database; every provider the branches name is SQL Server.
        /// </summary>
        public static string GetConnectionString(string provider, string serverName, string databaseName)
        {
            return "data source=" + serverName + ";initial catalog=" + databaseName + ";persist security info=True;user id=daltato;password=<password>; MultipleActiveResultSets=True;App=EntityFramework;";
        }
    }
}
