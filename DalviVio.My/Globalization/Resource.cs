namespace DalviVio.My.Globalization
{
    /// <summary>
    /// The resources of the globalization classes (Resource.resx): TimeZones holds the XML of the
    /// time zones.
    /// </summary>
    internal class Resource
    {
    }
}
