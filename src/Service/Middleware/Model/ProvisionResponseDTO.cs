/*
 * Provisioning reply; the lower-case names match the JSON keys returned.
 */
namespace Service.Middleware.Model
{
    public class ProvisionResponseDTO
    {
        public string activationCode { get; set; }
        public string apiKey { get; set; }
        public string name { get; set; }
    }
}
