namespace Models.VelmeDor
{
    public class AppModuleClientModel : ClientModuleLicenseModel
    {
        public int ClientCode { get; set; }
    }
}
