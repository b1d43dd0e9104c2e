/*
 * A saved setting, keyed by Name, that overrides the settings file.
 */
namespace DataModel
{
    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
