namespace RMSLib
{
    /// <summary>
    /// The application's state shared by the library.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The logged in session, filled by the caller.
        /// </summary>
        public static Session aSession = new Session();
    }

    /// <summary>
    /// Plain unchecked fields that the caller fills before uploading.
    /// </summary>
    public class Session
    {
        public string SessionKey;
        public string DriverID;
        public string DriverPIN;
    }
}
