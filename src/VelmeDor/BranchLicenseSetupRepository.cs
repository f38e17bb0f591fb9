/*
 * Reads, decrypts and writes the license limits stored on branch rows, and counts active users and
 * inventory stores in each branch's own database to set against those limits. Each license value
 * is stored encrypted as "count-code-random": EncryptionLicense builds that form before
 * UpdateBranchLst saves it, and GetEncryptionLicenseCount undoes it and returns the count only
 * when the embedded code matches. GetBranchLicenseByClientCode falls back to client-level licenses
 * when the client has LicenseByClient set and the branch field is empty, and then counts across
 * the client's branches through GetBranchesActiveUsersCount. The licensing rows come from the
 * database named by ConnectionString, while user and store counts come from each branch's
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using BLL.Base;
using SharedKernel;
using DAL.Base45;
using Models.VelmeDor;

namespace VelmeDor
{
    public class BranchLicenseSetupRepository
    {
        /// <summary>
        /// Connection string of the database that holds the Branches, Clients and AppSettings
        /// tables; it is set once by the constructor and used by every query here except the
        /// per-branch counts.
        /// </summary>
        string ConnectionString { get; set; }

        public BranchLicenseSetupRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Returns one model per visible branch of the client, with each license decoded to its
        /// plain count (or "0") and the branch's current active user count read from that branch's
        /// own database.
        /// </summary>
        public List<BranchLicenseSetupModel> GetBranchListByClientCode(string clientCode)
        {
            IEnumerable<BranchLicenseSetupModel> branchLst = DapperDataLayer.Query<BranchLicenseSetupModel>(ConnectionString, "SELECT * FROM Branches WHERE IsVisible=1 and [ClientCode]=@ClientCode",
                new Dictionary<string, object>() { { "ClientCode", clientCode } });

            List<BranchLicenseSetupModel> branchLicenseSetupModelLst = new List<BranchLicenseSetupModel>();
            foreach (var branch in branchLst)
            {
                // Opens the branch's own database, built from its provider, server and database
                // name, and counts active users other than 'daltato'; FirstOrDefault gives 0 if no
                // row comes back.
                int activeUsers = DapperDataLayer.Query<int>(ConnectionStringData.GetConnectionString(branch.ConnectionProvider, branch.ServerName, branch.DatabaseName),
                    "select count(SecurityGroupCode) from SecurityUser where IsActive=1 and UserName!='daltato'").FirstOrDefault();

                
                // A new model is filled rather than returning the queried rows, so the license
                // fields hold decoded counts instead of the encrypted text stored in Branches.
                branchLicenseSetupModelLst.Add(new BranchLicenseSetupModel()
                {
                    BranchId = branch.BranchId,
                    ClientCode = branch.ClientCode,
                    BranchCode = branch.BranchCode,
                    Name = branch.Name,
                    NameAr = branch.NameAr,
                    ConcurrentUsersCountLicense = GetEncryptionLicenseCount(branch.ConcurrentUsersCountLicense, branch.ClientCode),
                    EmployeesCountLicense = GetEncryptionLicenseCount(branch.EmployeesCountLicense, branch.ClientCode),
                    UsersCountLicense = GetEncryptionLicenseCount(branch.UsersCountLicense, branch.ClientCode),
                    InventoryBranchCountLicense = GetEncryptionLicenseCount(branch.InventoryBranchCountLicense, branch.ClientCode),
                    InventoryBranchCountAboveLicense = GetEncryptionLicenseCount(branch.InventoryBranchCountAboveLicense, branch.ClientCode),
                    ActiveUserCount = activeUsers
                });
            }

            return branchLicenseSetupModelLst;
        }

        /// <summary>
        /// Encrypts each non-empty license field in place as "count-clientCode-random". For
        /// example, UsersCountLicense "25" with ClientCode 7 might become Encrypt("25-7-48213").
        /// The random part is from 1000 to 999999 and changes the ciphertext on each save. Empty or
        /// null fields are left unchanged.
        /// </summary>
        public BranchModel EncryptionLicense(BranchModel branch)
        {
            Random ran = new Random();

            if (!string.IsNullOrEmpty(branch.EmployeesCountLicense))
            {
                branch.EmployeesCountLicense = EncryptionManager.Encrypt(string.Format("{0}-{1}-{2}", branch.EmployeesCountLicense, branch.ClientCode, ran.Next(1000,1000000)));
            }

            if (!string.IsNullOrEmpty(branch.UsersCountLicense))
            {
                branch.UsersCountLicense = EncryptionManager.Encrypt(string.Format("{0}-{1}-{2}", branch.UsersCountLicense, branch.ClientCode, ran.Next(1000, 1000000)));
            }

            if (!string.IsNullOrEmpty(branch.ConcurrentUsersCountLicense))
            {
                branch.ConcurrentUsersCountLicense = EncryptionManager.Encrypt(string.Format("{0}-{1}-{2}", branch.ConcurrentUsersCountLicense, branch.ClientCode, ran.Next(1000, 1000000)));
            }

            if (!string.IsNullOrEmpty(branch.InventoryBranchCountLicense))
            {
                branch.InventoryBranchCountLicense = EncryptionManager.Encrypt(string.Format("{0}-{1}-{2}", branch.InventoryBranchCountLicense, branch.ClientCode, ran.Next(1000, 1000000)));
            }

            if (!string.IsNullOrEmpty(branch.InventoryBranchCountAboveLicense))
            {
                branch.InventoryBranchCountAboveLicense = EncryptionManager.Encrypt(string.Format("{0}-{1}-{2}", branch.InventoryBranchCountAboveLicense, branch.ClientCode, ran.Next(1000, 1000000)));
            }

            return branch;
        }

        /// <summary>
        /// Despite the parameter name, the value is matched against Branches.BranchId. Returns each
        /// setting key joined with that branch's own value.
        /// </summary>
        public List<AppSettingModel> GetAppSettingByBranchCode(int branchCode)
        {
            StringBuilder sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT AB.AppSettingId, A.KeySetting, AB.ValueSetting FROM AppSettings A");
            sqlQuery.AppendLine("INNER JOIN AppSettingsBranches AB on A.AppSettingId=AB.AppSettingId");
            sqlQuery.AppendLine("INNER JOIN Branches B on AB.BranchId = B.BranchId");
            sqlQuery.AppendLine($"WHERE B.BranchId={branchCode}");

            return DapperDataLayer.Query<AppSettingModel>(ConnectionString, sqlQuery.ToString());
        }

        /// <summary>
        /// Loads the stored branch row by id together with its app settings; returns null when no
        /// row has that id.
        /// </summary>
        private BranchModel GetBranchByCode(int branchId)
        {
            BranchModel branch = DapperDataLayer.Query<BranchModel>(ConnectionString, $"SELECT * FROM Branches WHERE [BranchId]={branchId}").FirstOrDefault();

            if (branch != null)
            {
                branch.BranchAppSettings = GetAppSettingByBranchCode(branchId);
            }

            return branch;
        }

        /// <summary>
        /// Apply changes to branches
        /// </summary>
        /// <param name="branchLst"></param>
        /// <returns></returns>
        public int UpdateBranchLst(List<BranchModel> branchLst)
        {
            // Running total of rows reported by each UPDATE; a branch id with no matching row
            // contributes 0.
            int affectedRows = 0;
            foreach (var branchInScreen in branchLst)
            {
                // The stored row is reloaded so that columns the screen does not edit are written
                // back with their current database values; a null BranchId is looked up as 0.
                BranchModel branch = GetBranchByCode(branchInScreen.BranchId.GetValueOrDefault());
                branch.ConcurrentUsersCountLicense = branchInScreen.ConcurrentUsersCountLicense;
                branch.UsersCountLicense = branchInScreen.UsersCountLicense;
                branch.InventoryBranchCountLicense = branchInScreen.InventoryBranchCountLicense;
                branch.InventoryBranchCountAboveLicense = branchInScreen.InventoryBranchCountAboveLicense;

                //EncryptionLicense before save
                branch = EncryptionLicense(branch);
                
                // Writes every listed column back for this BranchId, including the four licenses
                // just encrypted.
                int result = DapperDataLayer.Execute(ConnectionString, "UPDATE [dbo].[Branches] SET [ClientCode]=@ClientCode ,[Name] =@Name ,[NameAr]=@NameAr,[ServerName]=@ServerName ,[DatabaseName] =@DatabaseName,[PayrollDataBaseName]=@PayrollDataBaseName,[PayrollServerName]=@PayrollServerName,[BranchColor]=@BranchColor ,[LogDatabaseName]=@LogDatabaseName,[DCenterFolderName]=@DCenterFolderName,[InventoryBranchCountAboveLicense]=@InventoryBranchCountAboveLicense ,[IsVisible]=@IsVisible  ,[IsDefault]=@IsDefault ,[ConcurrentUsersCountLicense]=@ConcurrentUsersCountLicense  ,[UsersCountLicense]=@UsersCountLicense ,[InventoryBranchCountLicense]=@InventoryBranchCountLicense WHERE BranchId=@BranchId "
                    , new Dictionary<string, object>() {
                        { "BranchId",branch.BranchId },
                        { "ClientCode",branch.ClientCode },
                        { "Name",branch.Name },
                        { "NameAr",branch.NameAr },
                        { "ServerName",branch.ServerName },
                        { "DatabaseName",branch.DatabaseName },
                        { "LogDatabaseName",branch.LogDatabaseName },
                        { "DCenterFolderName",branch.DCenterFolderName },
                        { "IsVisible",branch.IsVisible },
                        { "IsDefault",branch.IsDefault },
                        { "ConcurrentUsersCountLicense",branch.ConcurrentUsersCountLicense },
                        { "InventoryBranchCountAboveLicense",branch.InventoryBranchCountAboveLicense },
                        { "UsersCountLicense",branch.UsersCountLicense },
                        { "InventoryBranchCountLicense",branch.InventoryBranchCountLicense },
                        { "PayrollServerName",branch.PayrollServerName },
                        { "PayrollDataBaseName",branch.PayrollDataBaseName },
                        { "BranchColor",branch.BranchColor }
                    });
                affectedRows += result;
            }
            return affectedRows;
        }
        /// <summary>
        /// Gets license decryption with "-"
        /// </summary>
        /// <param name="encryptCountLicense">encrypted count</param>
        /// <param name="clientCode">client code</param>
        /// <returns></returns>
        public string GetEncryptionLicenseCount(string encryptCountLicense, int clientCode)
        {
            string result = "0";

            if (!string.IsNullOrWhiteSpace(encryptCountLicense))
            {
                string[] splitString = EncryptionManager.Decrypt(encryptCountLicense).Split('-');

                if (splitString.Length == 3 && clientCode.ToString() == splitString[1])
                {
                    result = splitString[0];

                }

            }
            return result;
        }

        /// <summary>
        /// Builds the effective license view for one branch. Empty branch licenses are replaced by
        /// the client's, active users and inventory stores are counted, and every license is
        /// decoded.
        /// </summary>
        public BranchModel GetBranchLicenseByClientCode(string clientCode, int branchId, bool inventoryIsLicensed)
        {
            ClientModel client = DapperDataLayer.Query<ClientModel>(ConnectionString, "SELECT * FROM Clients WHERE  [ClientCode]=@ClientCode",
                new Dictionary<string, object>() { { "ClientCode", clientCode } }).FirstOrDefault();

            BranchModel branch = DapperDataLayer.Query<BranchModel>(ConnectionString, $"SELECT * FROM Branches WHERE [BranchId]={branchId}").FirstOrDefault();

            // Encrypted license values as stored on the branch row; each may be replaced below by
            // the client-level value.
            String usersLicense = branch.UsersCountLicense;
            String employeesLicense = branch.EmployeesCountLicense;
            String concurrentUsersLicense = branch.ConcurrentUsersCountLicense;
            String inventoryBranchCountLicense = branch.InventoryBranchCountLicense;
            String inventoryBranchCountAboveLicense = branch.InventoryBranchCountAboveLicense;
            String hasWhatsAppService = client.HasWhatsAppService;

            // Only an empty users license switches to client-wide counting. The other fallbacks
            // below swap the license value but leave counting at branch level.
            bool isLicensebyBranch = true;
            int activeUsers = 0;
            int invStoreCount = 0;
            //Check Client if he has licenses for all his Branches
            if (String.IsNullOrEmpty(usersLicense) && client.LicenseByClient == true)
            {
                usersLicense = client.UsersCountLicense;
                isLicensebyBranch = false;
            }
            if (String.IsNullOrEmpty(employeesLicense) && client.LicenseByClient == true)
            {
                employeesLicense = client.EmployeesCountLicense;
            }
            if (String.IsNullOrEmpty(concurrentUsersLicense) && client.LicenseByClient == true)
            {
                concurrentUsersLicense = client.ConcurrentUsersCountLicense;
            }
            if (String.IsNullOrEmpty(inventoryBranchCountLicense) && client.LicenseByClient == true)
            {
                inventoryBranchCountLicense = client.InventoryBranchCountLicense;
            }

            if (String.IsNullOrEmpty(inventoryBranchCountAboveLicense) && client.LicenseByClient == true)
            {
                inventoryBranchCountAboveLicense = client.InventoryBranchAboveCount;
            }

            if (isLicensebyBranch)
            {
                // Branch-level counting uses the branch's stored app connection rather than
                // building a connection string.
                string connectionStirng = branch.BranchAppConnection;
                activeUsers = DapperDataLayer.Query<int>(connectionStirng,
                    "select count(SecurityGroupCode) from SecurityUser where IsActive=1 and UserName!='daltato'").FirstOrDefault();

                if (inventoryIsLicensed)
                {
                    try
                    {
                        // Counts only stores with a non-zero ParentId; any error leaves the count
                        // at 0 so the license view is still returned.
                        invStoreCount = DapperDataLayer.Query<int>(connectionStirng, "select count(StoreCode) from INV.Store where ParentId!=0").FirstOrDefault();
                    }
                    catch (Exception e)
                    {
                        invStoreCount = 0;
                    }
                }
            }
            else
            {
                // Client-level licensing: users and stores are summed across all of the client's
                // branches instead of this branch alone.
                activeUsers = GetBranchesActiveUsersCount(client.ClientCode.GetValueOrDefault(), out invStoreCount, inventoryIsLicensed);
            }

            // Selects the code the licenses must embed. With LicenseByClient it is the branch's
            // ClientCode, otherwise its BranchCode, so a license encrypted with the other code
            // decodes to "0".
            int? branchCode = client.LicenseByClient == true ? branch.ClientCode : branch.BranchCode;

            return new BranchModel()
            {
                BranchId = branch.BranchId,
                ClientCode = branch.ClientCode,
                BranchCode = branch.BranchCode,
                Name = branch.Name,
                NameAr = branch.NameAr,
                ConcurrentUsersCountLicense = GetEncryptionLicenseCount(concurrentUsersLicense, branchCode.GetValueOrDefault()),
                EmployeesCountLicense = GetEncryptionLicenseCount(employeesLicense, branchCode.GetValueOrDefault()),
                UsersCountLicense = GetEncryptionLicenseCount(usersLicense, branchCode.GetValueOrDefault()),
                InventoryBranchCountLicense = GetEncryptionLicenseCount(inventoryBranchCountLicense, branchCode.GetValueOrDefault()),
                InventoryBranchCountAboveLicense = GetEncryptionLicenseCount(inventoryBranchCountAboveLicense, branchCode.GetValueOrDefault()),
                ActiveUserCount = activeUsers,
                PermissionUsersCountLicense = GetEncryptionLicenseCount(client.PermissionUsersCountLicense, branchCode.GetValueOrDefault()),
                InvStoreCount=invStoreCount
            };

        }
        /// <summary>
        /// if the client has multiple branches
        /// </summary>
        /// <param name="clientCode"></param>
        /// <returns></returns>
        public int GetBranchesActiveUsersCount(int clientCode, out int invStoreCount,bool inventoryIsLicensed)
        {
            invStoreCount = 0;
            int activeSum = 0;
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                List<BranchModel> branches = DapperDataLayer.Query<BranchModel>(ConnectionString, $"SELECT * FROM Branches WHERE [ClientCode]={clientCode}").ToList();

                if (branches.Count == 1)
                {
                    string connectionStirng = branches[0].BranchAppConnection;
                    if (inventoryIsLicensed)
                    {
                        try
                        {
                            invStoreCount = DapperDataLayer.Query<int>(connectionStirng, "select count(StoreCode) from INV.Store where ParentId!=0").FirstOrDefault();
                        }
                        catch (Exception e)
                        {
                            invStoreCount = 0;
                        }
                    }
                    // Unlike the branch-level query, this count has no exclusion for 'daltato'.
                    return DapperDataLayer.Query<int>(connectionStirng, "select count(SecurityGroupCode) from SecurityUser where IsActive=1").FirstOrDefault();
                }

                foreach (var branch in branches)
                {
                    try
                    {
                        // Each branch's connection string is built here from its ServerName and
                        // DatabaseName rather than taken from BranchAppConnection.
                        string connectionStirng = "data source=" + branch.ServerName + ";initial catalog=" + branch.DatabaseName + ";persist security info=True;user id=daltato;password=<password>; MultipleActiveResultSets=True;App=EntityFramework;";
                        if (inventoryIsLicensed)
                        {
                            try
                            {
                                invStoreCount += DapperDataLayer.Query<int>(connectionStirng, "select count(StoreCode) from INV.Store where ParentId!=0").FirstOrDefault();
                            }
                            catch (Exception e)
                            {
                                // A failed store count for one branch keeps the running total from
                                // earlier branches.
                                invStoreCount = invStoreCount;
                            }
                        }

                        activeSum += DapperDataLayer.Query<int>(connectionStirng, "select count(SecurityGroupCode) from SecurityUser where IsActive=1").FirstOrDefault();
                    }
                    catch
                    {

                    }
                }
            }

            return activeSum;
        }
    }
}
