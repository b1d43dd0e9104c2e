/*
 * Advertisement media kinds, with explicit values 1 and 2.
 */
namespace Service.Configuration.Enums
{
    public enum AdvertisementTypes
    {
        Image = 1,
        Video = 2
    }
}
