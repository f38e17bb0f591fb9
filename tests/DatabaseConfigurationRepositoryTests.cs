using System;
using System.Data.SqlClient;
using DAL.Base45;
using VelmeDor;
using Xunit;

namespace Tests
{
    public class DatabaseConfigurationRepositoryTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture database;

        public DatabaseConfigurationRepositoryTests(DatabaseFixture database)
        {
            this.database = database;
        }

        [Fact]
        public void UpdatesAreRunAndRecordedInTheTableThatTheCheckAsksFor()
        {
            // A separate database from VelmeDor, so the updates table does not exist yet.
            var connectionString = database.ConnectionStringOf("Updates");
            var repository = new DatabaseConfigurationRepository(connectionString);
            // The check throws until the table is created. That exception is how a missing table
            // shows up.
            Assert.Throws<SqlException>(() => repository.CheckConfigurationUpdatesTable());

            repository.CreateConfigurationUpdatesTable();
            repository.CheckConfigurationUpdatesTable();
            // One batch may hold several statements.
            repository.UpdateDatabase("CREATE TABLE [dbo].[Sample] ([Id] int NOT NULL); INSERT INTO [dbo].[Sample] VALUES (7)");
            repository.SaveConfigurationUpdate(1, DateTime.Now);
            // Number 2 is skipped to show that lookups match exact numbers, not a running maximum.
            repository.SaveConfigurationUpdate(3, DateTime.Now);

            Assert.Equal(7, Assert.Single(DapperDataLayer.Query<int>(connectionString, "SELECT Id FROM Sample")));
            Assert.True(repository.GetConfigurationUpdateByUpdateNo(3));
            Assert.False(repository.GetConfigurationUpdateByUpdateNo(2));
            Assert.Equal(new[] { 1, 3 }, repository.GetConfigurationUpdateNumbers());
        }
    }
}
