namespace JalroLia.State;

/// <summary>The kinds of statement entries the History surface can show.</summary>
public enum StatementEntryFilter
{
    All,
    Trades,
    Funding,
    CreditAndBonus,
    Financial,
}

/// <summary>The period a statement covers.</summary>
public enum StatementPeriod
{
    /// <summary>
    /// BrokerDefault, the zero value, is what an unset period field holds.
    /// </summary>
    BrokerDefault,
    Today,
    Last7Days,
    Last30Days,
    ThisMonth,
    LastMonth,
}
