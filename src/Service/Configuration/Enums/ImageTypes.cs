/*
 * Product image kinds; their names are what ProductImage.ImageType stores.
 */
namespace Service.Configuration.Enums
{
    public enum ImageTypes
    {
        Thumbnail,
        Large
    }
}
