/*
 * Runs SQL scripts against one database and records which numbered configuration updates have been
 * applied in a ConfigurationUpdates table. The table has to exist before the lookup and save
 * methods are called; CreateConfigurationUpdatesTable creates it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DAL.Base45;

namespace VelmeDor
{
    public class DatabaseConfigurationRepository
    {
        string ConnectionString { get; set; }

        public DatabaseConfigurationRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Executes the whole script text as given, with no parameters.
        /// </summary>
        public void UpdateDatabase(string script)
        {
            DapperDataLayer.Execute(ConnectionString, script);
        }
        /// <summary>
        /// The rows are discarded; the call only runs a SELECT against ConfigurationUpdates.
        /// </summary>
        public void CheckConfigurationUpdatesTable()
        {
            DapperDataLayer.Query(ConnectionString, "SELECT * FROM [ConfigurationUpdates]");
        }

        public void CreateConfigurationUpdatesTable()
        {
            //Create ConfigurationsUpdates Table
            StringBuilder createScript = new StringBuilder(@"CREATE TABLE [dbo].[ConfigurationUpdates](");
            // The opening fragment is added without a line break and each later part with
            // AppendLine, so the statement is sent as one multi-line CREATE TABLE. UpdateNumber
            // has no unique constraint, so the same number can be saved more than once.
            createScript.AppendLine("[ID] [int] IDENTITY(1,1) NOT NULL,");
            createScript.AppendLine("[UpdateNumber] [int] NOT NULL,");
            createScript.AppendLine("[UpdateDate] [datetime] NOT NULL,");
            createScript.AppendLine("CONSTRAINT [PK_ConfigurationUpdates] PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]");

            DapperDataLayer.Execute(ConnectionString, createScript.ToString());
        }


        /// <summary>
        /// True when at least one row carries this update number, whether it was saved once or
        /// several times.
        /// </summary>
        public bool GetConfigurationUpdateByUpdateNo(int updateNo)
        {
            return DapperDataLayer.Query(ConnectionString, $"SELECT * FROM [ConfigurationUpdates] WHERE UpdateNumber={updateNo}").Any();
        }

        /// <summary>
        /// Returns every recorded number in no guaranteed order, with repeats if a number was saved
        /// more than once.
        /// </summary>
        public List<int> GetConfigurationUpdateNumbers()
        {
            return DapperDataLayer.Query<int>(ConnectionString, "SELECT UpdateNumber FROM [ConfigurationUpdates]");
        }

        /// <summary>
        /// Adds one row per call. It does not check for an existing row, so recording the same
        /// update twice adds a duplicate.
        /// </summary>
        public void SaveConfigurationUpdate(int updateNumber,DateTime updateDate)
        {
            DapperDataLayer.Execute(ConnectionString, "INSERT INTO [ConfigurationUpdates] (UpdateNumber,UpdateDate) VALUES (@UpdateNumber,@UpdateDate)",new Dictionary<string, object>()
            {
                {"updateNumber",updateNumber },
                {"updateDate",updateDate }
            });
        }
      
    }
}
