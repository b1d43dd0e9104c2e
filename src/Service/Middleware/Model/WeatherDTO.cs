/*
 * Plain data holder for a decimal temperature and its text description.
 */
namespace Service.Middleware.Model
{
    public class WeatherDTO
    {
        public decimal Temperature { get; set; }
        public string Description { get; set; }
    }
}
