namespace Models.VelmeDor
{
    public class BranchLicenseSetupModel : BranchModel
    {
    }
}
