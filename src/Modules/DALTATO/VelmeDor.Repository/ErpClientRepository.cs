/*
 * Reads and writes the client, branch, app-setting, API-link and module-license tables in one
 * database through the static DapperDataLayer helper, always passing the connection string stored
 * at construction. Lookups fill in related data with follow-up queries: a client gets its API list
 * and, on request, its visible branches, and a branch gets its setting values. Branch writes run
 * in a fixed order: the Branches row is written, CreateBranchFolder is called on the model, then
 * AddAppSettingBranch deletes the branch's setting rows and reinserts the model's list. Deletes
 * remove child rows before the parent row. The two license methods upsert one row per AppModule
 * entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BLL.Base;
using DAL.Base45;
using Models.VelmeDor;

namespace VelmeDor
{
    /// <summary>
    /// Repository over the client database; every method builds its SQL and hands it to
    /// DapperDataLayer with ConnectionString.
    /// </summary>
    public class ErpClientRepository
    {
        /// <summary>
        /// Set once by the constructor and passed unchanged to every DapperDataLayer call.
        /// </summary>
        private string ConnectionString { get; set; }

        public ErpClientRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Matches the row by ClientCode, which appears only in the WHERE clause, so this cannot
        /// change a client's code. Returns whatever Execute reports for the single UPDATE; a code
        /// with no row updates nothing.
        /// </summary>
        public int Edit(ClientModel model)
        {
            return DapperDataLayer.Execute(ConnectionString, "UPDATE [dbo].[Clients] SET [ClientName]=@ClientName ,[ClientNameAr] =@ClientNameAr ,[EmployeesCountLicense]=@EmployeesCountLicense,[UsersCountLicense]=@UsersCountLicense ,[ConcurrentUsersCountLicense] =@ConcurrentUsersCountLicense ,[LicenseLastCheckDate]=@LicenseLastCheckDate,[PermissionUsersCountLicense]=@PermissionUsersCountLicense  ,[SessionExpireNotificationMinutes]=@SessionExpireNotificationMinutes  ,[ExceededLoginErrorTryAfterMinutes]=@ExceededLoginErrorTryAfterMinutes ,[InventoryBranchAboveCount]=@InventoryBranchAboveCount ,[InventoryBranchCountLicense]=@InventoryBranchCountLicense ,[LicenseByClient]=@LicenseByClient WHERE ClientCode=@ClientCode "
                , new Dictionary<string, object>
                {
                    {"ClientCode", model.ClientCode},
                    {"ClientName", model.ClientName},
                    {"ClientNameAr", model.ClientNameAr},
                    {"EmployeesCountLicense", model.EmployeesCountLicense},
                    {"UsersCountLicense", model.UsersCountLicense},
                    { "ConcurrentUsersCountLicense", model.ConcurrentUsersCountLicense },
                    { "LicenseLastCheckDate", model.LicenseLastCheckDate },
                    { "PermissionUsersCountLicense", model.PermissionUsersCountLicense },
                    { "SessionExpireNotificationMinutes", model.SessionExpireNotificationMinutes },
                    { "ExceededLoginErrorTryAfterMinutes", model.ExceededLoginErrorTryAfterMinutes },
                    { "LicenseByClient", model.LicenseByClient },
                    { "InventoryBranchAboveCount", model.InventoryBranchAboveCount },
                    { "InventoryBranchCountLicense", model.InventoryBranchCountLicense }

                });

        }

        /// <summary>
        /// The caller must supply ClientCode, for example from GetMaxClientCode. LicenseByClient,
        /// InventoryBranchAboveCount and InventoryBranchCountLicense are not in this INSERT, so
        /// only Edit writes them.
        /// </summary>
        public int Add(ClientModel model)
        {
            return DapperDataLayer.Execute(ConnectionString, "INSERT INTO [Clients] ([ClientCode] ,[ClientName] ,[ClientNameAr]  ,[EmployeesCountLicense],[UsersCountLicense] ,[ConcurrentUsersCountLicense]  ,[LicenseLastCheckDate],[PermissionUsersCountLicense]  ,[SessionExpireNotificationMinutes]  ,[ExceededLoginErrorTryAfterMinutes]) VALUES (@ClientCode,@ClientName,@ClientNameAr,@EmployeesCountLicense,@UsersCountLicense,@ConcurrentUsersCountLicense,@LicenseLastCheckDate,@PermissionUsersCountLicense,@SessionExpireNotificationMinutes,@ExceededLoginErrorTryAfterMinutes)"
                 , new Dictionary<string, object>
                {
                    {"ClientCode", model.ClientCode},
                    {"ClientName", model.ClientName},
                    {"ClientNameAr", model.ClientNameAr},
                    {"EmployeesCountLicense", model.EmployeesCountLicense},
                    {"UsersCountLicense", model.UsersCountLicense},
                    { "ConcurrentUsersCountLicense", model.ConcurrentUsersCountLicense },
                    { "LicenseLastCheckDate", model.LicenseLastCheckDate },
                    { "PermissionUsersCountLicense", model.PermissionUsersCountLicense },
                    { "SessionExpireNotificationMinutes", model.SessionExpireNotificationMinutes },
                    { "ExceededLoginErrorTryAfterMinutes", model.ExceededLoginErrorTryAfterMinutes }

                });
        }

        /// <summary>
        /// Returns the AppSettingsBranches ids for every branch of the client; the join to Clients
        /// also requires the client row to exist. No branches or no settings gives an empty list.
        /// Used by Delete before branches are removed.
        /// </summary>
        public List<int> GetAppSettingBranchCodesByClientCode(int clientCode)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT AppSettingBranchId FROM AppSettingsBranches AS AB");
            sqlQuery.AppendLine("INNER JOIN Branches B on AB.BranchId = B.BranchId");
            sqlQuery.AppendLine("INNER JOIN Clients C on C.ClientCode = B.ClientCode");
            sqlQuery.AppendLine($"WHERE C.ClientCode={clientCode}");
            return DapperDataLayer.Query<int>(ConnectionString, sqlQuery.ToString());
        }

        /// <summary>
        /// Deletes in child-to-parent order (setting rows, branches, API links, then the client
        /// row) and sums the counts. Example: 3 setting rows, 1 branch, 2 API links and the client
        /// give 3 + 1 + 2 + 1 = 7.
        /// </summary>
        public int Delete(int id)
        {
            int rowsResult = 0;
            // The setting ids must be read now, because the join goes through Branches and finds
            // nothing once those rows are deleted below.
            var branches = GetAppSettingBranchCodesByClientCode(id);
            // With no setting rows the delete is skipped and rowsResult stays 0.
            if (branches.Count > 0)
            {
                // The ids travel as one parameter, e.g. [12, 15, 20] becomes "12,15,20", which
                // dbo.f_split turns back into rows for the IN list.
                string appSettingBranchCodes = string.Join(",", branches);
                rowsResult = DapperDataLayer.Execute(ConnectionString, "Delete AppSettingsBranches WHERE [AppSettingBranchId] IN(SELECT val FROM dbo.f_split(@appSettingBranchCodes, ','))",
                    new Dictionary<string, object> { { "appSettingBranchCodes", appSettingBranchCodes } });
            }
            rowsResult = rowsResult + DapperDataLayer.Execute(ConnectionString, $"Delete Branches WHERE [ClientCode]={id}");
            rowsResult = rowsResult + DapperDataLayer.Execute(ConnectionString, $"Delete ClientsApis WHERE [ClientCode]={id}");
            rowsResult = rowsResult + DapperDataLayer.Execute(ConnectionString, $"Delete Clients WHERE [ClientCode]={id}");
            return rowsResult;
        }

        /// <summary>
        /// COALESCE turns the MAX of an empty table into 0, so the first client gets code 1; with a
        /// highest code of 41 this returns 42. FirstOrDefault gives 0 if no row comes back, so the
        /// result is still 1.
        /// </summary>
        public int GetMaxClientCode()
        {
            return DapperDataLayer.Query<int>(ConnectionString, "SELECT COALESCE(MAX(ClientCode), 0) FROM Clients").FirstOrDefault() + 1;
        }

        /// <summary>
        /// Returns every Clients row as stored; Apis and Branches are not loaded here.
        /// </summary>
        public List<ClientModel> GetAllClient()
        {
            return DapperDataLayer.Query<ClientModel>(ConnectionString, "SELECT * FROM Clients");
        }
        /// <summary>
        /// FirstOrDefault on int? returns null both when no user matches and when the user's
        /// DefaultBranchId is NULL, so callers cannot tell the two apart.
        /// </summary>
        public int? GetClientUserBranchId(int clientUserCode)
        {
            var sqlQuery = "SELECT DefaultBranchId FROM ClientSecurityUser " + $"WHERE [ClientUserCode]={clientUserCode} ";
            return DapperDataLayer.Query<int?>(ConnectionString, sqlQuery).FirstOrDefault();
        }

        /// <summary>
        /// Only rows with IsVisible=1 are returned. IsDefault DESC puts the default branch first,
        /// and BranchId orders the rest.
        /// </summary>
        public List<BranchModel> GetBranchListByClientCode(string clientCode)
        {
            return DapperDataLayer.Query<BranchModel>(ConnectionString, "SELECT * FROM Branches WHERE IsVisible=1 and [ClientCode]=@clientCode ORDER BY IsDefault DESC, BranchId",
                new Dictionary<string, object> { { "clientCode", clientCode } });
        }

        /// <summary>
        /// Returns null when no client has the code. A found client always gets its API list;
        /// branches are loaded only when isLoadBranches is true.
        /// </summary>
        public ClientModel GetClientByCode(string clientCode, bool isLoadBranches = false)
        {
            var result = DapperDataLayer.Query<ClientModel>(ConnectionString, "SELECT * FROM Clients WHERE [ClientCode]=@clientCode",
                    new Dictionary<string, object> { { "clientCode", clientCode } })
                .FirstOrDefault();
            // clientCode is a string here, so this calls the string overload, which returns
            // ApiModel rows with ApiId, ApiName and ApiUrl.
            if (result != null) { result.Apis = GetClientApisByClientCode(clientCode); }
            // Returns early both for a missing client and when branches were not requested.
            if (result == null || isLoadBranches == false)
                return result;
            result.Branches = GetBranchListByClientCode(clientCode);
            // CreateBranchFolder is called for each loaded branch on every read with branches.
            result.Branches.ForEach(p => { p.CreateBranchFolder(); });
            return result;
        }

        /// <summary>
        /// The argument is a BranchId. There is no IsVisible filter, so hidden branches are
        /// returned too. Settings are attached only when the branch exists; otherwise null is
        /// returned.
        /// </summary>
        public BranchModel GetBranchByCode(int branchId)
        {
            var result = DapperDataLayer.Query<BranchModel>(ConnectionString, $"SELECT * FROM Branches WHERE [BranchId]={branchId}").FirstOrDefault();
            if (result != null)
            {
                result.BranchAppSettings = GetAppSettingByBranchCode(branchId);
            }
            return result;
        }

        /// <summary>
        /// Decrypts the id, then does the same lookup as GetBranchByCode.
        /// </summary>
        public BranchModel GetBranchByEncryptedCode(string encryptedBranchId)
        {
            var branchId = 0;
            // Spaces become '+' before decrypting, which restores '+' characters that URL form
            // decoding turns into spaces. If the decrypted text is not a number, TryParse leaves
            // branchId at 0 and the query runs for BranchId 0 instead of throwing.
            int.TryParse(EncryptionManager.Decrypt(encryptedBranchId.Replace(" ", "+")), out branchId);
            var result = DapperDataLayer.Query<BranchModel>(ConnectionString, $"SELECT * FROM Branches WHERE [BranchId]={branchId}").FirstOrDefault();
            if (result != null)
            {
                result.BranchAppSettings = GetAppSettingByBranchCode(branchId);
            }
            return result;
        }
        /// <summary>
        /// Returns the setting definitions only; values per branch come from
        /// GetAppSettingByBranchCode.
        /// </summary>
        public List<AppSettingModel> GetAllAppSetting()
        {
            return DapperDataLayer.Query<AppSettingModel>(ConnectionString, "SELECT * FROM AppSettings");
        }

        /// <summary>
        /// Despite the name, the argument is matched against B.BranchId. Each row carries the
        /// AppSettingId, its KeySetting name and this branch's ValueSetting. A setting with no
        /// AppSettingsBranches row for the branch is left out.
        /// </summary>
        public List<AppSettingModel> GetAppSettingByBranchCode(int branchCode)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT AB.AppSettingId, A.KeySetting, AB.ValueSetting FROM AppSettings A");
            sqlQuery.AppendLine("INNER JOIN AppSettingsBranches AB on A.AppSettingId=AB.AppSettingId");
            sqlQuery.AppendLine("INNER JOIN Branches B on AB.BranchId = B.BranchId");
            sqlQuery.AppendLine($"WHERE B.BranchId={branchCode}");
            return DapperDataLayer.Query<AppSettingModel>(ConnectionString, sqlQuery.ToString());
        }

        /// <summary>
        /// The int overload returns every column of both APIs and ClientsApis mapped into
        /// ClientApiModel. GetClientByCode does not use it; it calls the string overload.
        /// </summary>
        public List<ClientApiModel> GetClientApisByClientCode(int clientCode)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("Select * ");
            sqlQuery.AppendLine("From APIs");
            sqlQuery.AppendLine("inner join ClientsApis on ClientsApis.ApiId=APIs.ApiId");
            sqlQuery.AppendLine($"WHERE ClientCode={clientCode}");
            return DapperDataLayer.Query<ClientApiModel>(ConnectionString, sqlQuery.ToString());
        }

        /// <summary>
        /// Counts the link rows for the pair; FirstOrDefault gives 0 on an empty result, so the
        /// result is false.
        /// </summary>
        public bool GetClientApisIsExist(int clientCode, int apiId)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("Select Count(*) ");
            sqlQuery.AppendLine("From ClientsApis");
            sqlQuery.AppendLine($"WHERE ClientCode={clientCode} and ApiId={apiId}");
           return DapperDataLayer.Query<int>(ConnectionString, sqlQuery.ToString()).FirstOrDefault()>0;
        }

        /// <summary>
        /// ApiUrl is read from ClientsApis, not APIs, so the same API can have a different URL for
        /// each client.
        /// </summary>
        public List<ApiModel> GetClientApisByClientCode(string clientCode)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT CA.ApiId, A.ApiName, CA.ApiUrl FROM APIs A");
            sqlQuery.AppendLine("INNER JOIN ClientsApis CA on A.ApiId=CA.ApiId");
            sqlQuery.AppendLine("WHERE CA.ClientCode=@clientCode");
            return DapperDataLayer.Query<ApiModel>(ConnectionString, sqlQuery.ToString(),
                new Dictionary<string, object> { { "clientCode", clientCode } });
        }

        /// <summary>
        /// Reads the ClientsApis row with ApiId 0. SingleOrDefault returns null when the client has
        /// no such row and throws if it has more than one.
        /// </summary>
        public string GetAPIAuthenticationUrl(string clientCode)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT ApiUrl from ClientsApis ");
            sqlQuery.AppendLine("WHERE ClientCode=@clientCode And ApiId=0");
            return DapperDataLayer.Query<string>(ConnectionString, sqlQuery.ToString(),
                new Dictionary<string, object> { { "clientCode", clientCode } }).SingleOrDefault();
        }

        /// <summary>
        /// Returns the UPDATE's count only; the setting rows written afterwards are not counted.
        /// model.BranchAppSettings must not be null, because AddAppSettingBranch enumerates it.
        /// </summary>
        public int EditBranch(BranchModel model)
        {

            var result = DapperDataLayer.Execute(ConnectionString, "UPDATE [dbo].[Branches] SET [ClientCode]=@ClientCode ,[Name] =@Name ,[NameAr]=@NameAr,[ServerName]=@ServerName ,[DatabaseName] =@DatabaseName,[PayrollDataBaseName]=@PayrollDataBaseName,[PayrollServerName]=@PayrollServerName,[BranchColor]=@BranchColor ,[LogDatabaseName]=@LogDatabaseName,[DCenterFolderName]=@DCenterFolderName  ,[IsVisible]=@IsVisible  ,[IsDefault]=@IsDefault  ,[EmployeesCountLicense]=@EmployeesCountLicense  ,[UsersCountLicense]=@UsersCountLicense  ,[ConcurrentUsersCountLicense]=@ConcurrentUsersCountLicense   ,[BranchCode]=@BranchCode WHERE BranchId=@BranchId "
                , new Dictionary<string, object>
                {
                    {"BranchId", model.BranchId},
                    {"ClientCode", model.ClientCode},
                    {"Name", model.Name},
                    {"NameAr", model.NameAr},
                    {"ServerName", model.ServerName},
                    {"DatabaseName", model.DatabaseName},
                    {"LogDatabaseName", model.LogDatabaseName},
                    {"DCenterFolderName", model.DCenterFolderName},
                    {"IsVisible", model.IsVisible},
                    {"IsDefault", model.IsDefault},
                    {"EmployeesCountLicense", model.EmployeesCountLicense},
                    {"UsersCountLicense", model.UsersCountLicense},
                    {"ConcurrentUsersCountLicense", model.ConcurrentUsersCountLicense},
                    {"BranchCode",model.BranchCode},
                    {"PayrollServerName",model.PayrollServerName},
                    {"PayrollDataBaseName",model.PayrollDataBaseName},
                    {"BranchColor",model.BranchColor}
                });
            // Runs even when the UPDATE matched no row.
            model.CreateBranchFolder();
            AddAppSettingBranch(model);
            return result;
        }

        /// <summary>
        /// BranchCode is aliased as ClientCode, so the ClientCode property of each result holds the
        /// branch code, not a client code.
        /// </summary>
        public List<AppModuleClientModel> GetAppModuleBranch(int branchId)
        {
            return DapperDataLayer.Query<AppModuleClientModel>(ConnectionString, "SELECT AppModuleCode,IsLicensed,LicenseNumber,BranchCode  as ClientCode FROM AppModuleBranch  inner join Branches on Branches.BranchId=AppModuleBranch.BranchId "
                + $"WHERE Branches.BranchId={branchId}");
        }

        public List<AppModuleClientModel> GetAppModuleClient(string clientCode)
        {
            return DapperDataLayer.Query<AppModuleClientModel>(ConnectionString, "SELECT * FROM AppModuleClient WHERE [ClientCode]=@clientCode",
                new Dictionary<string, object> { { "clientCode", clientCode } });
        }

        /// <summary>
        /// A null or empty list does nothing. Otherwise every AppModule row is written for the
        /// client, not only the listed ones. Example: modules 1, 2 and 3 with a list holding only
        /// {2, true, "X"} write module 2 as licensed with "X" and modules 1 and 3 as unlicensed
        /// with "". SingleOrDefault throws if the list repeats a module code.
        /// </summary>
        public void UpdateAppModulesLicenses(List<ClientModuleLicenseModel> modulesLicenses, string clientCode)
        {
            if (modulesLicenses != null && modulesLicenses.Any())
            {
                var appModuleCodes = DapperDataLayer.Query<ClientModuleModel>(ConnectionString, "SELECT * FROM AppModule");
                foreach (var appModule in appModuleCodes)
                {
                    var module = modulesLicenses.SingleOrDefault(p => p.AppModuleCode == appModule.AppModuleCode);
                    var result =
                        DapperDataLayer.Query<AppModuleClientModel>(ConnectionString,
                            $"SELECT * FROM AppModuleClient WHERE [AppModuleCode]={appModule.AppModuleCode} and [ClientCode]=@clientCode",
                            new Dictionary<string, object> { { "clientCode", clientCode } })
                            .FirstOrDefault();
                    // Defaults for a module missing from the list: unlicensed with an empty
                    // license number.
                    bool IsLicensed = false;
                    string LicenseNumber = "";
                    int appModuleCode = appModule.AppModuleCode;
                    if (module != null)
                    {
                        IsLicensed = module.IsLicensed;
                        LicenseNumber = module.LicenseNumber;
                    }
                    // Upsert: an existing AppModuleClient row is updated, otherwise one is
                    // inserted.
                    if (result != null)
                    {
                        DapperDataLayer.Execute(ConnectionString,
                            "UPDATE [dbo].[AppModuleClient] SET [IsLicensed]=@isLicensed ,[LicenseNumber] =@licenseNumber   WHERE ClientCode=@clientCode and AppModuleCode=@appModuleCode "
                            , new Dictionary<string, object>
                            {
                                {"isLicensed", IsLicensed},
                                {"licenseNumber", LicenseNumber},
                                {"clientCode", clientCode},
                                {"appModuleCode", appModuleCode}
                            });
                    }
                    else
                    {
                        DapperDataLayer.Execute(ConnectionString,
                            "INSERT INTO [AppModuleClient] ([AppModuleCode] ,[ClientCode] ,[IsLicensed]  ,[LicenseNumber])  VALUES (@appModuleCode,@clientCode,@isLicensed,@licenseNumber)"
                            , new Dictionary<string, object>
                            {
                                {"isLicensed", IsLicensed},
                                {"licenseNumber", LicenseNumber},
                                {"clientCode", clientCode},
                                {"appModuleCode", appModuleCode}
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the branch's settings: existing AppSettingsBranches rows are deleted, then one
        /// row is inserted per entry in model.BranchAppSettings. A null BranchId is looked up as 0
        /// for the delete step. An empty list leaves the branch with no settings.
        /// </summary>
        private void AddAppSettingBranch(BranchModel model)
        {

            var branches = GetAppSettingBranchByBranchId(model.BranchId.GetValueOrDefault());
            if (branches.Count > 0)
            {
                string appSettingBranchCodes = string.Join(",", branches);
                DapperDataLayer.Execute(ConnectionString, "Delete AppSettingsBranches WHERE [AppSettingBranchId] IN(SELECT val FROM dbo.f_split(@appSettingBranchCodes, ','))",
                    new Dictionary<string, object> { { "appSettingBranchCodes", appSettingBranchCodes } });
            }
            // Each row is inserted with model.BranchId, so callers must set BranchId before
            // calling.
            foreach (AppSettingModel appSetting in model.BranchAppSettings)
            {
                DapperDataLayer.Execute(ConnectionString, "INSERT INTO [dbo].[AppSettingsBranches] ([AppSettingId]  ,[BranchId] ,[ValueSetting]) VALUES (@AppSettingId, @BranchId,@ValueSetting) ",
                    new Dictionary<string, object>
                {
                    {"BranchId",model.BranchId},
                    {"AppSettingId",appSetting.AppSettingId},
                    {"ValueSetting",appSetting.ValueSetting}
                });
            }
        }

        /// <summary>
        /// OUTPUT Inserted.BranchId makes the INSERT return the new id, so Query&lt;int&gt; is used
        /// instead of Execute to read it. FirstOrDefault yields 0 if nothing comes back.
        /// </summary>
        public int AddBranch(BranchModel model)
        {
            var result = DapperDataLayer.Query<int>(ConnectionString,
                 "INSERT INTO [Branches] ([ClientCode] ,[Name] ,[NameAr] ,[ServerName],[DatabaseName] ,[LogDatabaseName]  ,[DCenterFolderName],[IsVisible],[PayrollDataBaseName],[PayrollServerName],[BranchColor]  ,[IsDefault],[EmployeesCountLicense],[UsersCountLicense],[ConcurrentUsersCountLicense],[BranchCode]) OUTPUT Inserted.BranchId  VALUES (@ClientCode,@Name,@NameAr,@ServerName,@DatabaseName,@LogDatabaseName,@DCenterFolderName,@IsVisible,@PayrollDataBaseName,@PayrollServerName,@BranchColor,@IsDefault,@EmployeesCountLicense,@UsersCountLicense ,@ConcurrentUsersCountLicense,@BranchCode)"
                 , new Dictionary<string, object>
                {
                    {"ClientCode", model.ClientCode},
                    {"Name", model.Name},
                    {"NameAr", model.NameAr},
                    {"ServerName", model.ServerName},
                    {"DatabaseName", model.DatabaseName},
                    {"LogDatabaseName", model.LogDatabaseName},
                    {"DCenterFolderName", model.DCenterFolderName},
                    {"IsVisible", model.IsVisible},
                    {"IsDefault", model.IsDefault},
                    {"PayrollServerName", model.PayrollServerName},
                    {"PayrollDataBaseName", model.PayrollDataBaseName},
                    {"BranchColor", model.BranchColor},
                    {"EmployeesCountLicense", model.EmployeesCountLicense},
                    {"UsersCountLicense", model.UsersCountLicense},
                    { "ConcurrentUsersCountLicense", model.ConcurrentUsersCountLicense },
                    { "BranchCode", model.BranchCode }
                }).FirstOrDefault();
            model.CreateBranchFolder();
            // Must come before AddAppSettingBranch so that the setting rows are inserted with the
            // new id. For a new branch the delete step there finds no rows.
            model.BranchId = result;
            AddAppSettingBranch(model);
            return result;
        }

        /// <summary>
        /// Returns the AppSettingsBranches ids of one branch; an unknown branch gives an empty
        /// list. Used by DeleteBranch and by AddAppSettingBranch.
        /// </summary>
        public List<int> GetAppSettingBranchByBranchId(int branchId)
        {
            var sqlQuery = new StringBuilder();
            sqlQuery.AppendLine("SELECT AppSettingBranchId FROM AppSettingsBranches AS AB");
            sqlQuery.AppendLine("INNER JOIN Branches B on AB.BranchId = B.BranchId");
            sqlQuery.AppendLine($"WHERE B.BranchId={branchId}");
            return DapperDataLayer.Query<int>(ConnectionString, sqlQuery.ToString());
        }

        /// <summary>
        /// Deletes the branch's setting rows first, then the Branches row, and sums both counts;
        /// e.g. 4 setting rows and the branch give 5.
        /// </summary>
        public int DeleteBranch(int id)
        {
            int rowsResult = 0;
            var branches = GetAppSettingBranchByBranchId(id);
            // With no setting rows, only the Branches delete runs.
            if (branches.Count > 0)
            {
                string appSettingBranchCodes = string.Join(",", branches);
                rowsResult = DapperDataLayer.Execute(ConnectionString, "Delete AppSettingsBranches WHERE [AppSettingBranchId] IN(SELECT val FROM dbo.f_split(@appSettingBranchCodes, ','))",
                    new Dictionary<string, object> { { "appSettingBranchCodes", appSettingBranchCodes } });
            }
            rowsResult = rowsResult + DapperDataLayer.Execute(ConnectionString, $"Delete Branches WHERE [BranchId]={id}");
            return rowsResult;
        }


        /// <summary>
        /// Sends two UPDATE statements in one batch: setting 2 becomes 'true' and setting 1 becomes
        /// 'false' for the branch. Only existing rows change; a missing AppSettingsBranches row is
        /// not created.
        /// </summary>
        public void UpdateAuditingBranch(int branchId)
        {
            DapperDataLayer.Execute(ConnectionString, "update AppSettingsBranches set ValueSetting='true' where AppSettingId =2 and BranchId=@branchId ;" +
                "update AppSettingsBranches set ValueSetting='false' where AppSettingId =1 and BranchId=@branchId ;",
              new Dictionary<string, object> { { "branchId", branchId } });
        }

        /// <summary>
        /// Same flow as UpdateAppModulesLicenses, applied to AppModuleBranch for one branch: a null
        /// or empty list does nothing; otherwise every AppModule row is written, and unlisted
        /// modules are set unlicensed with an empty number.
        /// </summary>
        public void UpdateBranchAppModulesLicenses(List<BranchModuleLicenseModel> modulesLicenses, int branchId)
        {
            if (modulesLicenses != null && modulesLicenses.Any())
            {
                var appModuleCodes = DapperDataLayer.Query<ClientModuleModel>(ConnectionString, "SELECT * FROM AppModule");
                foreach (var appModule in appModuleCodes)
                {
                    // Throws if the list holds two entries with the same module code.
                    var module = modulesLicenses.SingleOrDefault(p => p.AppModuleCode == appModule.AppModuleCode);
                    var result =
                        DapperDataLayer.Query<BranchModuleLicenseModel>(ConnectionString,
                            $"SELECT * FROM AppModuleBranch WHERE [AppModuleCode]={appModule.AppModuleCode} and [BranchId]={branchId}")
                            .FirstOrDefault();
                    bool IsLicensed = false;
                    string LicenseNumber = "";
                    int appModuleCode = appModule.AppModuleCode;
                    if (module != null)
                    {
                        IsLicensed = module.IsLicensed;
                        LicenseNumber = module.LicenseNumber;
                    }
                    // Upsert on the pair of BranchId and AppModuleCode: update when a row exists,
                    // insert otherwise.
                    if (result != null)
                    {
                        DapperDataLayer.Execute(ConnectionString,
                            "UPDATE [dbo].[AppModuleBranch] SET [IsLicensed]=@isLicensed ,[LicenseNumber] =@licenseNumber   WHERE BranchId=@branchId and AppModuleCode=@appModuleCode "
                            , new Dictionary<string, object>
                            {
                                {"isLicensed", IsLicensed},
                                {"licenseNumber", LicenseNumber},
                                {"branchId", branchId},
                                {"appModuleCode", appModuleCode}
                            });
                    }
                    else
                    {
                        DapperDataLayer.Execute(ConnectionString,
                            "INSERT INTO [AppModuleBranch] ([AppModuleCode] ,[BranchId] ,[IsLicensed]  ,[LicenseNumber])  VALUES (@appModuleCode,@branchId,@isLicensed,@licenseNumber)"
                            , new Dictionary<string, object>
                            {
                                {"isLicensed", IsLicensed},
                                {"licenseNumber", LicenseNumber},
                                {"branchId", branchId},
                                {"appModuleCode", appModuleCode}
                            });
                    }
                }
            }
        }
    }
}
