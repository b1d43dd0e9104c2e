/*
 * A file carried with its Guid id, its bytes, its MIME type and its name.
 */
using System;

namespace Service.Middleware.Model
{
    public class DataFileDTO
    {
        public Guid DataFileGuid { get; set; }
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
        public string Filename { get; set; }
    }
}
