/*
 * Settings lookup. The int overload falls back to defaultValue, and SaveToDB persists an override
 * unless cacheOnly is true.
 */
namespace Service.Configuration
{
    public interface IConfigurationService
    {
        string GetValue(string name);
        int GetValue(string name, int defaultValue);
        void SaveToDB(string name, string value, bool overwrite, bool cacheOnly);
    }
}
