namespace Models.VelmeDor
{
    public class ClientModuleLicenseModel : ClientModuleModel
    {
        public bool IsLicensed { get; set; }
        public string LicenseNumber { get; set; }
    }
}
