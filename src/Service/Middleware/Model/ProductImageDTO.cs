/*
 * Plain data holder for one product image: its code, image type, MIME type, last update time and
 * raw bytes.
 */
using System;

namespace Service.Middleware.Model
{
    public class ProductImageDTO
    {
        public string ProductCode { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        public DateTime LastUpdated { get; set; }
        public byte[] Data { get; set; }
    }
}
