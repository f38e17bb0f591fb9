namespace Models.VelmeDor
{
    public class ClientModuleModel
    {
        public int AppModuleCode { get; set; }
    }
}
