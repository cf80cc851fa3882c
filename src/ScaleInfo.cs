namespace DralaRex.ScaleManager
{
    public class ScaleInfo
    {
        public string Id { get; set; }
        public int ScaleID { get; set; }
        public string ScaleIP { get; set; }
        public string ScaleMac { get; set; }
        public string ScaleName { get; set; }
        public string ScaleType { get; set; }
        public int StoreID { get; set; }
    }
}
