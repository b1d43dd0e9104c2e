/*
 * Binary content stored under a string Id that images and advertisements point to.
 */
namespace DataModel
{
    public class DataFile
    {
        public string Id { get; set; }
        public byte[] Data { get; set; }
    }
}
