namespace DalviVio.My.Integration
{
    /// <summary>
    /// Rules of the global lists whose breach is reported by a BusinessRuleException.
    /// </summary>
    public enum BusinessRules
    {
        CantFindTheProvidedListName,
        CouldNotLoadTable,
        CouldNotLoadProviderNameOrConnectionString,
        CommandDoesNotContainsSelect,
        NoSemicolonAreAllowed
    }
}
