/*
 * Holds the payment client passed in, which is null when no terminal IP address is configured.
 */
namespace Service.CreditHandler
{
    public class CreditHandlerService : ICreditHandlerService
    {
        public object Client { get; private set; }

        public CreditHandlerService(object client)
        {
            Client = client;
        }
    }
}
