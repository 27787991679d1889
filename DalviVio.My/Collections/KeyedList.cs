using System.Collections.Specialized;

namespace DalviVio.My.Collections
{
    /// <summary>
    /// A list of values kept in insertion order and reached by key or by index.
    /// </summary>
    public class KeyedList : OrderedDictionary
    {
    }
}
