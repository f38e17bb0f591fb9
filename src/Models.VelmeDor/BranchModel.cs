using System;
using System.Collections.Generic;
using System.IO;
using SharedKernel;

namespace Models.VelmeDor
{
    public class BranchModel
    {
        public int? BranchId { get; set; }
        public int ClientCode { get; set; }
        public int? BranchCode { get; set; }
        public string Name { get; set; }
        public string NameAr { get; set; }
        public string ConnectionProvider { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string LogDatabaseName { get; set; }
        public string PayrollServerName { get; set; }
        public string PayrollDataBaseName { get; set; }
        public string DCenterFolderName { get; set; }
        public string BranchColor { get; set; }
        public bool IsVisible { get; set; }
        public bool IsDefault { get; set; }
        public string EmployeesCountLicense { get; set; }
        public string UsersCountLicense { get; set; }
        public string ConcurrentUsersCountLicense { get; set; }
        public string PermissionUsersCountLicense { get; set; }
        public string InventoryBranchCountLicense { get; set; }
        public string InventoryBranchCountAboveLicense { get; set; }
        public int ActiveUserCount { get; set; }
        public int InvStoreCount { get; set; }
        public List<AppSettingModel> BranchAppSettings { get; set; } = new List<AppSettingModel>();

        public string BranchAppConnection => ConnectionStringData.GetConnectionString(ConnectionProvider, ServerName, DatabaseName);

        /// <summary>
        /// Creates the branch's data folder under the application's base directory.
        /// </summary>
        public void CreateBranchFolder()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DCenterFolderName));
        }
    }
}
