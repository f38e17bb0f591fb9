namespace Models.VelmeDor
{
    public class ApiModel
    {
        public int ApiId { get; set; }
        public string ApiName { get; set; }
        public string ApiUrl { get; set; }
    }
}
