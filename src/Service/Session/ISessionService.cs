namespace Service.Session
{
    /// <summary>
    /// CleanDatabase clears the content only while CurrentActivity is "Ui.Kiosk.IdleActivity".
    /// </summary>
    public interface ISessionService
    {
        /// <summary>
        /// The name of the screen on show.
        /// </summary>
        string CurrentActivity { get; set; }
    }
}
