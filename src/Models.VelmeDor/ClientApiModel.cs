namespace Models.VelmeDor
{
    public class ClientApiModel : ApiModel
    {
        public int ClientCode { get; set; }
    }
}
