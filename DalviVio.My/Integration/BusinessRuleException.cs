using System;

namespace DalviVio.My.Integration
{
    /// <summary>
    /// Thrown when a business rule of the global lists is broken.
    /// </summary>
    [Serializable]
    public class BusinessRuleException : Exception
    {
        public BusinessRuleException(BusinessRules rule)
            : base(rule.ToString())
        {
        }

        public BusinessRuleException(BusinessRules rule, string message)
            : base(rule + ": " + message)
        {
        }
    }
}
