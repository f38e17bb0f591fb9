namespace Models.VelmeDor
{
    public class AppSettingModel
    {
        public int AppSettingId { get; set; }
        public string KeySetting { get; set; }
        public string ValueSetting { get; set; }
    }
}
