namespace Models.VelmeDor
{
    public class BranchModuleLicenseModel : ClientModuleLicenseModel
    {
        public int BranchId { get; set; }
    }
}
