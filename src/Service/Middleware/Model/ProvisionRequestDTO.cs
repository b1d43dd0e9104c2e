/*
 * Plain data holder for a provisioning request: equipment type id, identifier and tag.
 */
namespace Service.Middleware.Model
{
    public class ProvisionRequestDTO
    {
        public int equipmentTypeId { get; set; }
        public string teamViewerId { get; set; }
        public string tag { get; set; }
    }
}
