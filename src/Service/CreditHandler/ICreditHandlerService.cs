namespace Service.CreditHandler
{
    public interface ICreditHandlerService
    {
        /// <summary>
        /// The payment client, null when no payment terminal is fitted.
        /// </summary>
        object Client { get; }
    }
}
