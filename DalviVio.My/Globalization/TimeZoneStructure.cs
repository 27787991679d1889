namespace DalviVio.My.Globalization
{
    /// <summary>
    /// The rules of a time zone: UTC = local time + Bias (minutes), plus StandardBias or
    /// DaylightBias from their change dates on.
    /// </summary>
    public struct TimeZoneStructure
    {
        public int Bias;
        public string StandardName;
        public SystemTime StandardDate;
        public int StandardBias;
        public string DaylightName;
        public SystemTime DaylightDate;
        public int DaylightBias;
    }
}
