namespace Service.Session
{
    public class SessionService : ISessionService
    {
        /// <summary>
        /// Set by the kiosk's screens; the kiosk starts on its idle screen.
        /// </summary>
        public string CurrentActivity { get; set; } = "Ui.Kiosk.IdleActivity";
    }
}
