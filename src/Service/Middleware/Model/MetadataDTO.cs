/*
 * Plain property bag carrying a device's identifiers, tag, version and temperature text, with no
 * behaviour.
 */
namespace Service.Middleware.Model
{
    public class MetadataDTO
    {
        public string TeamViewerId { get; set; }
        public string MacAddress { get; set; }
        public string Tag { get; set; }
        public string Version { get; set; }
        public string Temperatures { get; set; }
    }
}
