namespace WSTClient.UI
{
    /// <summary>
    /// One access point found by a scan; the station panel's ListView binds these properties.
    /// </summary>
    public class APItem
    {
        public int Num { get; set; }
        public string SSID { get; set; }
        public string Addr { get; set; }
        public string Frequency { get; set; }
        public string Channel { get; set; }
    }
}
