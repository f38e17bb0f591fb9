/*
 * Tests ErpClientRepository against the database supplied by the shared DatabaseFixture, covering
 * clients, branches and their settings, client APIs, client users' default branches and module
 * licences. Each test makes its own clients through AddClient and branches through AddBranch, so
 * its rows don't clash with rows from other tests. Rows in ClientsApis and ClientSecurityUser are
 * inserted with raw SQL through DapperDataLayer, and Count checks tables directly. Adding a branch
 * also puts a folder under the application base directory, named by Folder, which some tests check
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLL.Base;
using DAL.Base45;
using Models.VelmeDor;
using VelmeDor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IClassFixture gives every test in this class the same DatabaseFixture instance, so all of
    /// them work against one database.
    /// </summary>
    public class ErpClientRepositoryTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture database;
        private readonly ErpClientRepository repository;

        public ErpClientRepositoryTests(DatabaseFixture database)
        {
            this.database = database;
            repository = new ErpClientRepository(database.ConnectionString);
        }

        private int AddClient()
        {
            // GetMaxClientCode serves as the next free code: the first test checks that, after
            // this code is added, it reports the code plus one.
            int clientCode = repository.GetMaxClientCode();
            repository.Add(new ClientModel { ClientCode = clientCode, ClientName = "Client " + clientCode });
            return clientCode;
        }

        /// <summary>A branch with setting 1 "true" and setting 2 "false".</summary>
        private int AddBranch(int clientCode, string name, bool isVisible = true, bool isDefault = false, int? branchCode = null)
        {
            return repository.AddBranch(new BranchModel
            {
                ClientCode = clientCode, BranchCode = branchCode, Name = name, DCenterFolderName = Folder(clientCode, name), IsVisible = isVisible, IsDefault = isDefault,
                BranchAppSettings = { new AppSettingModel { AppSettingId = 1, ValueSetting = "true" }, new AppSettingModel { AppSettingId = 2, ValueSetting = "false" } }
            });
        }

        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so each test gets its own
        /// prefix and its branch folder names can't collide with those of other tests or earlier
        /// runs.
        /// </summary>
        private readonly string folderPrefix = Guid.NewGuid().ToString("N");

        private string Folder(int clientCode, string name)
        {
            // For client 12 and name "Main" this gives the prefix followed by "Client12Main".
            return $"{folderPrefix}Client{clientCode}{name}";
        }

        private int Count(string sql)
        {
            // The SQL must return exactly one row, or Single throws.
            return DapperDataLayer.Query<int>(database.ConnectionString, sql).Single();
        }

        [Fact]
        public void ClientsAreAddedEditedAndReadWithTheirApisAndVisibleBranches()
        {
            int clientCode = AddClient();
            Assert.Equal(clientCode + 1, repository.GetMaxClientCode());
            var client = repository.GetClientByCode(clientCode.ToString());
            client.ClientName = "Renamed";
            client.LicenseByClient = true;
            client.LicenseLastCheckDate = new DateTime(2026, 12, 1, 8, 30, 0);
            repository.Edit(client);
            // The values are client code, API id and URL; id 1 is read back under the name
            // "Payroll" in ClientApisAreReadByClient.
            DapperDataLayer.Execute(database.ConnectionString, $"INSERT INTO ClientsApis VALUES ({clientCode}, 1, 'https://payroll.example')");
            AddBranch(clientCode, "Hidden", isVisible: false);
            int branchId = AddBranch(clientCode, "Main");
            var folder = Path.Combine(AppContext.BaseDirectory, Folder(clientCode, "Main"));
            // Directory.Delete without the recursive flag needs the folder to be empty; removing
            // it lets the read below show that the folder is made again.
            Directory.Delete(folder);

            // With the second argument true, the test expects the client's APIs and only its
            // visible branches to be loaded, and the Main folder to be back on disk.
            var read = repository.GetClientByCode(clientCode.ToString(), true);
            Assert.Equal(("Renamed", true, new DateTime(2026, 12, 1, 8, 30, 0)), (read.ClientName, read.LicenseByClient.Value, read.LicenseLastCheckDate.Value));
            Assert.Equal("https://payroll.example", Assert.Single(read.Apis).ApiUrl);
            Assert.Equal(branchId, Assert.Single(read.Branches).BranchId);
            Assert.True(Directory.Exists(folder));
            Assert.Contains(repository.GetAllClient(), c => c.ClientCode == clientCode && c.ClientName == "Renamed");
        }

        [Fact]
        public void DeletingAClientTakesItsBranchesTheirSettingsAndItsApisOnly()
        {
            int clientCode = AddClient();
            int otherClientCode = AddClient();
            int branchId = AddBranch(clientCode, "Main");
            int otherBranchId = AddBranch(otherClientCode, "Main");
            DapperDataLayer.Execute(database.ConnectionString, $"INSERT INTO ClientsApis VALUES ({clientCode}, 1, 'a'), ({otherClientCode}, 1, 'b')");

            // The count 5 matches the client row, its one branch, that branch's two settings and
            // its one API row.
            Assert.Equal(5, repository.Delete(clientCode));

            Assert.Null(repository.GetClientByCode(clientCode.ToString()));
            Assert.Null(repository.GetBranchByCode(branchId));
            Assert.Equal(0, Count($"SELECT COUNT(*) FROM AppSettingsBranches WHERE BranchId={branchId}"));
            Assert.False(repository.GetClientApisIsExist(clientCode, 1));
            // The other client's branch settings and API must still be there, so the delete is
            // limited to the given client.
            Assert.Equal(2, repository.GetBranchByCode(otherBranchId).BranchAppSettings.Count);
            Assert.True(repository.GetClientApisIsExist(otherClientCode, 1));
        }

        [Fact]
        public void BranchesAreAddedEditedAndListedWithTheirSettings()
        {
            int clientCode = AddClient();
            int firstId = AddBranch(clientCode, "First");
            // Being the default branch puts Main ahead of First in the list checked at the end of
            // this test.
            int mainId = AddBranch(clientCode, "Main", isDefault: true);
            AddBranch(clientCode, "Hidden", isVisible: false);
            Assert.True(Directory.Exists(Path.Combine(AppContext.BaseDirectory, Folder(clientCode, "Main"))));

            var branch = repository.GetBranchByCode(mainId);
            Assert.Equal(new[] { "true", "false" }, branch.BranchAppSettings.OrderBy(s => s.AppSettingId).Select(s => s.ValueSetting));
            branch.Name = "Head office";
            // After EditBranch only setting 2 is left, so the saved list replaces the branch's
            // settings rather than being merged with them.
            branch.BranchAppSettings = new List<AppSettingModel> { new AppSettingModel { AppSettingId = 2, ValueSetting = "true" } };
            repository.EditBranch(branch);

            // Turning '+' into a space copies what URL query decoding does to a Base64 string; the
            // lookup is expected to accept the code in that form.
            var read = repository.GetBranchByEncryptedCode(EncryptionManager.Encrypt(mainId.ToString()).Replace('+', ' '));
            Assert.Equal("Head office", read.Name);
            var setting = Assert.Single(read.BranchAppSettings);
            // KeySetting was not set on the edited setting, yet it reads back as "Setting2", the
            // name in the settings list that GetAllAppSetting returns.
            Assert.Equal((2, "Setting2", "true"), (setting.AppSettingId, setting.KeySetting, setting.ValueSetting));
            // The default branch comes first, then First; the hidden branch is left out.
            Assert.Equal(new int?[] { mainId, firstId }, repository.GetBranchListByClientCode(clientCode.ToString()).Select(b => b.BranchId));
        }

        [Fact]
        public void DeletingABranchTakesItsSettingsOnly()
        {
            int clientCode = AddClient();
            int branchId = AddBranch(clientCode, "Gone");
            int keptId = AddBranch(clientCode, "Kept");

            // The count 3 is the branch row plus its two settings.
            Assert.Equal(3, repository.DeleteBranch(branchId));

            Assert.Null(repository.GetBranchByCode(branchId));
            Assert.Equal(0, Count($"SELECT COUNT(*) FROM AppSettingsBranches WHERE BranchId={branchId}"));
            Assert.Equal(2, repository.GetAppSettingByBranchCode(keptId).Count);
        }

        [Fact]
        public void AuditingSwitchesSettingTwoOnAndSettingOneOff()
        {
            // The rest of this test rests on there being exactly these two settings.
            Assert.Equal(new[] { "Setting1", "Setting2" }, repository.GetAllAppSetting().Select(s => s.KeySetting));
            int branchId = AddBranch(AddClient(), "Main");

            repository.UpdateAuditingBranch(branchId);

            var settings = repository.GetAppSettingByBranchCode(branchId).OrderBy(s => s.AppSettingId);
            // AddBranch saved setting 1 as "true" and setting 2 as "false", so both values have
            // been switched.
            Assert.Equal(new[] { (1, "false"), (2, "true") }, settings.Select(s => (s.AppSettingId, s.ValueSetting)));
        }

        [Fact]
        public void ClientApisAreReadByClient()
        {
            int clientCode = AddClient();
            DapperDataLayer.Execute(database.ConnectionString, $"INSERT INTO ClientsApis VALUES ({clientCode}, 0, 'https://auth.example'), ({clientCode}, 1, 'https://payroll.example')");

            var apis = repository.GetClientApisByClientCode(clientCode).OrderBy(a => a.ApiId);
            // API id 0 reads as "Authentication" and id 1 as "Payroll"; the client-code overload
            // taking an int and the one taking a string are both checked.
            Assert.Equal(new[] { (clientCode, "Authentication"), (clientCode, "Payroll") }, apis.Select(a => (a.ClientCode, a.ApiName)));
            Assert.Equal("https://payroll.example", repository.GetClientApisByClientCode(clientCode.ToString()).Single(a => a.ApiName == "Payroll").ApiUrl);
            Assert.True(repository.GetClientApisIsExist(clientCode, 1));
            // No API with id 2 was inserted for this client.
            Assert.False(repository.GetClientApisIsExist(clientCode, 2));
            Assert.Equal("https://auth.example", repository.GetAPIAuthenticationUrl(clientCode.ToString()));
        }

        [Fact]
        public void AClientUsersDefaultBranchIsRead()
        {
            int branchId = AddBranch(AddClient(), "Main");
            // The values are a user id, set 1000 above the branch id, and that user's branch id.
            DapperDataLayer.Execute(database.ConnectionString, $"INSERT INTO ClientSecurityUser VALUES ({branchId + 1000}, {branchId})");

            Assert.Equal(branchId, repository.GetClientUserBranchId(branchId + 1000));
            // An unknown user id gives null rather than throwing.
            Assert.Null(repository.GetClientUserBranchId(-1));
        }

        [Fact]
        public void ModuleLicencesAreSavedForEveryModuleAndUpdatedBySecondSave()
        {
            int clientCode = AddClient();
            repository.UpdateAppModulesLicenses(new List<ClientModuleLicenseModel> { new ClientModuleLicenseModel { AppModuleCode = 1, IsLicensed = true, LicenseNumber = "L-1" } }, clientCode.ToString());
            repository.UpdateAppModulesLicenses(new List<ClientModuleLicenseModel> { new ClientModuleLicenseModel { AppModuleCode = 2, IsLicensed = true, LicenseNumber = "L-2" } }, clientCode.ToString());
            // The second save changed module 1 back to unlicensed with an empty number, so each
            // save writes a row for every module and marks any module not in the list as
            // unlicensed.
            Assert.Equal(new[] { (1, false, "", clientCode), (2, true, "L-2", clientCode), (3, false, "", clientCode) },
                repository.GetAppModuleClient(clientCode.ToString()).OrderBy(m => m.AppModuleCode).Select(m => (m.AppModuleCode, m.IsLicensed, m.LicenseNumber, m.ClientCode)));

            // The branch gets the explicit branch code 7, which the licence rows read back below.
            int branchId = AddBranch(clientCode, "Main", branchCode: 7);
            repository.UpdateBranchAppModulesLicenses(new List<BranchModuleLicenseModel> { new BranchModuleLicenseModel { AppModuleCode = 3, IsLicensed = true, LicenseNumber = "B-3" } }, branchId);
            repository.UpdateBranchAppModulesLicenses(new List<BranchModuleLicenseModel> { new BranchModuleLicenseModel { AppModuleCode = 1, IsLicensed = true, LicenseNumber = "B-1" } }, branchId);
            // On branch licence rows the ClientCode property holds the branch code, 7, not the
            // client's code; module 3 from the first save is unlicensed again after the second.
            Assert.Equal(new[] { (1, true, "B-1", 7), (2, false, "", 7), (3, false, "", 7) },
                repository.GetAppModuleBranch(branchId).OrderBy(m => m.AppModuleCode).Select(m => (m.AppModuleCode, m.IsLicensed, m.LicenseNumber, m.ClientCode)));
        }
    }
}
