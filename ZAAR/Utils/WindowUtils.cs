namespace ZAAR.Utils
{
    /// <summary>
    /// The window messages that other programs post to the application's main window.
    /// </summary>
    public static class WindowUtils
    {
        private const int WM_APP = 0x8000;

        /// <summary>
        /// A key was entered and activated: the application reloads its licence.
        /// </summary>
        public const int WM_ENTER_KEY = WM_APP + 1;

        /// <summary>
        /// Sent as wParam and lParam, so the application can tell its own messages from others.
        /// </summary>
        public const int WM_SECRET_WPARAM = 0x5A41;
    }
}
