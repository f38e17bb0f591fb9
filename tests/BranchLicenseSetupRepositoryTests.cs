using System.Collections.Generic;
using System.Linq;
using BLL.Base;
using Models.VelmeDor;
using VelmeDor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test adds a client under a fresh code from GetMaxClientCode, so tests can share the
    /// fixture's database without colliding.
    /// </summary>
    public class BranchLicenseSetupRepositoryTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture database;
        private readonly BranchLicenseSetupRepository licenses;

        public BranchLicenseSetupRepositoryTests(DatabaseFixture database)
        {
            this.database = database;
            licenses = new BranchLicenseSetupRepository(database.ConnectionString);
        }

        /// <summary>
        /// A client with its own sealed counts (users 12, employees 100, concurrent users 6) and branches
        /// without counts; branch i has its own database with i active users beside daltato.
        /// </summary>
        private (string ClientCode, List<BranchModel> Branches) AddClient(bool licenseByClient, int branchCount)
        {
            var clients = new ErpClientRepository(database.ConnectionString);
            int clientCode = clients.GetMaxClientCode();
            // Counts are sealed with the client's code. GetEncryptionLicenseCount reads them back
            // only for that same code.
            var counts = licenses.EncryptionLicense(new BranchModel { ClientCode = clientCode, UsersCountLicense = "12", EmployeesCountLicense = "100", ConcurrentUsersCountLicense = "6" });
            var client = new ClientModel
            {
                ClientCode = clientCode, LicenseByClient = licenseByClient, UsersCountLicense = counts.UsersCountLicense,
                EmployeesCountLicense = counts.EmployeesCountLicense, ConcurrentUsersCountLicense = counts.ConcurrentUsersCountLicense
            };
            clients.Add(client);
            // The same model goes through both Add and Edit, so the licence flag and the sealed
            // counts are stored whichever call writes them.
            clients.Edit(client);
            var branches = new List<BranchModel>();
            for (int i = 1; i <= branchCount; i++)
            {
                // Naming by client code keeps each client's branch databases and folders apart on
                // the shared server.
                var databaseName = $"Client{clientCode}Branch{i}";
                // Branch i holds daltato, user1..useri, an inactive user, an active user with no
                // group, and stores 1 to 3.
                database.CreateBranchDatabase(databaseName, i);
                var branch = new BranchModel { ClientCode = clientCode, BranchCode = i, Name = "Branch " + i, ServerName = database.ServerName, DatabaseName = databaseName, DCenterFolderName = databaseName, IsVisible = true };
                branch.BranchId = clients.AddBranch(branch);
                branches.Add(branch);
            }
            return (clientCode.ToString(), branches);
        }

        [Fact]
        public void IssuedCountsAreStoredSealedForTheClient()
        {
            var (clientCode, branches) = AddClient(false, 1);
            branches[0].UsersCountLicense = "5";

            Assert.Equal(1, licenses.UpdateBranchLst(branches));

            var stored = new ErpClientRepository(database.ConnectionString).GetBranchByCode(branches[0].BranchId.Value);
            // The sealed value starts with the count and then the client code, separated by '-'.
            // Any later parts are not checked.
            Assert.Equal(new[] { "5", clientCode }, EncryptionManager.Decrypt(stored.UsersCountLicense).Split('-').Take(2));
            // A count left unset is stored as null, not as a sealed zero.
            Assert.Null(stored.ConcurrentUsersCountLicense);
        }

        [Fact]
        public void BranchLicencesListDecryptedCountsAndEachBranchsActiveUsers()
        {
            var (clientCode, branches) = AddClient(false, 2);
            branches[0].UsersCountLicense = "5";
            branches[1].UsersCountLicense = "7";
            branches[1].InventoryBranchCountLicense = "2";
            licenses.UpdateBranchLst(branches);

            // Sorted by BranchId because the list order is not part of what is asserted.
            var list = licenses.GetBranchListByClientCode(clientCode).OrderBy(b => b.BranchId);

            // An unset count reads "0". ActiveUserCount is i, so daltato, the inactive user and
            // the ungrouped user are not counted here.
            Assert.Equal(new[] { ("5", "0", 1), ("7", "2", 2) }, list.Select(b => (b.UsersCountLicense, b.InventoryBranchCountLicense, b.ActiveUserCount)));
        }

        [Fact]
        public void ALicenceCountSealedForAnotherClientOrEmptyReadsZero()
        {
            var count = licenses.EncryptionLicense(new BranchModel { ClientCode = 5, UsersCountLicense = "9" }).UsersCountLicense;

            Assert.Equal("9", licenses.GetEncryptionLicenseCount(count, 5));
            Assert.Equal("0", licenses.GetEncryptionLicenseCount(count, 6));
            // A bare "9-5" sealed directly still reads "0". Only values produced by
            // EncryptionLicense are accepted.
            Assert.Equal("0", licenses.GetEncryptionLicenseCount(EncryptionManager.Encrypt("9-5"), 5));
            // Empty and null read "0" rather than throwing.
            Assert.Equal("0", licenses.GetEncryptionLicenseCount("", 5));
            Assert.Equal("0", licenses.GetEncryptionLicenseCount(null, 5));
        }

        [Fact]
        public void ABranchLicenceReadsTheBranchsOwnCountsUsersAndStores()
        {
            var (clientCode, branches) = AddClient(true, 2);
            branches[1].UsersCountLicense = "5";
            branches[1].ConcurrentUsersCountLicense = "3";
            licenses.UpdateBranchLst(branches);

            // This branch has its own counts, so its users and stores are its own: user1 and user2
            // (daltato not counted) and the two stores under the root. The unset employee count
            // falls back to the client's "100".
            var license = licenses.GetBranchLicenseByClientCode(clientCode, branches[1].BranchId.Value, true);

            Assert.Equal(("5", "3", "100", 2, 2), (license.UsersCountLicense, license.ConcurrentUsersCountLicense, license.EmployeesCountLicense, license.ActiveUserCount, license.InvStoreCount));
        }

        [Fact]
        public void WhereTheClientHoldsTheLicenceItsCountsFillTheGapsAndUsersAndStoresAreSummed()
        {
            var (clientCode, branches) = AddClient(true, 2);
            var license = licenses.GetBranchLicenseByClientCode(clientCode, branches[0].BranchId.Value, true);
            // every active user with a security group, daltato included, of both branches: 2 + 3
            Assert.Equal(("12", "6", "100", 5, 4), (license.UsersCountLicense, license.ConcurrentUsersCountLicense, license.EmployeesCountLicense, license.ActiveUserCount, license.InvStoreCount));

            // With one branch the sum is that branch alone: daltato + user1 = 2 users, 2 stores.
            var (singleClientCode, singleBranch) = AddClient(true, 1);
            license = licenses.GetBranchLicenseByClientCode(singleClientCode, singleBranch[0].BranchId.Value, true);
            Assert.Equal(("12", 2, 2), (license.UsersCountLicense, license.ActiveUserCount, license.InvStoreCount));

            // The licence is held per branch and this branch has no counts, so the counts read "0"
            // and stores read 0, while users are still counted without daltato.
            var (ownClientCode, ownBranches) = AddClient(false, 2);
            license = licenses.GetBranchLicenseByClientCode(ownClientCode, ownBranches[1].BranchId.Value, false);
            Assert.Equal(("0", "0", 2, 0), (license.UsersCountLicense, license.EmployeesCountLicense, license.ActiveUserCount, license.InvStoreCount));
        }
    }
}
