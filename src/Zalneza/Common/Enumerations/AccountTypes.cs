namespace Zalneza.Common.Enumerations
{
    /// <summary>
    /// The kinds of stored payment account, as the account_type column names them.
    /// </summary>
    public enum AccountTypes : int
    {
        Checking, Savings, DebitCard, CreditCard
    }
}
