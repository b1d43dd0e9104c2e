/*
 * Advertisement as the server serves it: the placement is a bare int where Advertisement uses
 * AdvertisementTypes, and the content file is named by Guid and fetched separately.
 */
using System;

namespace Service.Middleware.Model
{
    public class AdvertisementDTO
    {
        public int Id { get; set; }
        public int PlacementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public string ProductId { get; set; }
        public Guid DataFileGuid { get; set; }
    }
}
