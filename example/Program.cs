// The library's example: applies the schema as update 1, adds a client with two branches, each with its own
// database, issues their licence counts and reads them back. Argument: the SQL Server connection string.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Models.VelmeDor;
using VelmeDor;

var connectionString = args[0];
var configuration = new DatabaseConfigurationRepository(connectionString);
try
{
    configuration.CheckConfigurationUpdatesTable();
}
catch (SqlException)
{
    configuration.CreateConfigurationUpdatesTable();
}
if (configuration.GetConfigurationUpdateByUpdateNo(1))
{
    Console.WriteLine("Update 1 (the schema) is already applied");
}
else
{
    RunScript(configuration, "VelmeDor.sql");
    configuration.SaveConfigurationUpdate(1, DateTime.Now);
    Console.WriteLine("Applied update 1 (the schema)");
}
Console.WriteLine("Applied updates: " + string.Join(", ", configuration.GetConfigurationUpdateNumbers()));

var clients = new ErpClientRepository(connectionString);
var licenses = new BranchLicenseSetupRepository(connectionString);
int clientCode = clients.GetMaxClientCode();
// The client holds the licence for its branches: its own counts are sealed for its code.
var clientLicense = licenses.EncryptionLicense(new BranchModel { ClientCode = clientCode, UsersCountLicense = "12", EmployeesCountLicense = "100" });
var client = new ClientModel { ClientCode = clientCode, ClientName = "Example client " + clientCode, LicenseByClient = true, UsersCountLicense = clientLicense.UsersCountLicense, EmployeesCountLicense = clientLicense.EmployeesCountLicense };
clients.Add(client);
clients.Edit(client);

var serverName = new SqlConnectionStringBuilder(connectionString).DataSource;
var branches = new List<BranchModel>();
for (int i = 1; i <= 2; i++)
{
    var databaseName = $"Client{clientCode}Branch{i}";
    var branchDatabase = new DatabaseConfigurationRepository(new SqlConnectionStringBuilder(connectionString) { InitialCatalog = databaseName }.ConnectionString);
    RunScript(branchDatabase, "BranchDatabase.sql");
    branchDatabase.UpdateDatabase($"INSERT INTO SecurityUser (SecurityGroupCode, UserName, IsActive) VALUES (1, 'daltato', 1), (1, 'user{i}a', 1), (2, 'user{i}b', 1), (2, 'user{i}c', 0)");
    branchDatabase.UpdateDatabase("INSERT INTO INV.Store (StoreCode, ParentId) VALUES (1, 0), (2, 1), (3, 1)");
    var branch = new BranchModel { ClientCode = clientCode, BranchCode = i, Name = "Branch " + i, ServerName = serverName, DatabaseName = databaseName, DCenterFolderName = databaseName, IsVisible = true, IsDefault = i == 1 };
    branch.BranchId = clients.AddBranch(branch);
    branches.Add(branch);
}
// Branch 1 gets counts of its own; branch 2 has no users count, so the client's applies.
branches[0].UsersCountLicense = "5";
branches[0].ConcurrentUsersCountLicense = "3";
branches[0].InventoryBranchCountLicense = "4";
branches[1].ConcurrentUsersCountLicense = "2";
Console.WriteLine($"Client {clientCode}: stored licence counts of {licenses.UpdateBranchLst(branches)} branches");

foreach (var branch in licenses.GetBranchListByClientCode(clientCode.ToString()))
{
    Console.WriteLine($"{branch.Name}: users {branch.UsersCountLicense}, concurrent users {branch.ConcurrentUsersCountLicense}, inventory {branch.InventoryBranchCountLicense}, active users {branch.ActiveUserCount}");
}
foreach (var branch in branches)
{
    var license = licenses.GetBranchLicenseByClientCode(clientCode.ToString(), branch.BranchId.GetValueOrDefault(), true);
    Console.WriteLine($"{license.Name} in the client app: users {license.UsersCountLicense}, employees {license.EmployeesCountLicense}, concurrent users {license.ConcurrentUsersCountLicense}, active users {license.ActiveUserCount}, stores {license.InvStoreCount}");
}

static void RunScript(DatabaseConfigurationRepository database, string fileName)
{
    var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, fileName));
    foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline))
    {
        database.UpdateDatabase(batch);
    }
}
