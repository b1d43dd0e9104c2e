/*
 * An image of a product, keyed by ProductCode plus ImageType. DataFile is not mapped, and the
 * repository fills it from DataFileId on read.
 */
using System;

namespace DataModel
{
    public class ProductImage
    {
        public string ProductCode { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        public DateTime LastUpdated { get; set; }
        public string DataFileId { get; set; }
        public DataFile DataFile { get; set; }
    }
}
