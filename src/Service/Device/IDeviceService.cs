namespace Service.Device
{
    /// <summary>
    /// Finds fitted devices by type and reads a ClientID from a config file, returning 0 when that
    /// file is absent.
    /// </summary>
    public interface IDeviceService
    {
        int GetTeamViewerId();
        T GetDevice<T>() where T : class;
    }
}
