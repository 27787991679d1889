using System;

namespace DalviVio.My.Enums
{
    public class EnumsHelper
    {
        /// <summary>
        /// Gets the text of the EnumLiteral attribute of an enumeration value; a value without one
        /// throws.
        /// </summary>
        public static string GetEnumLiteral(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var literal = (EnumLiteral)Attribute.GetCustomAttribute(field, typeof(EnumLiteral));
            if (literal == null)
            {
                throw new ArgumentException("The value '" + value + "' has no EnumLiteral.");
            }

            return literal.Text;
        }
    }
}
