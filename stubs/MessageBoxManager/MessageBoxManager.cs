// Stand-in for MessageBoxManager.dll: on Windows it hooks the next message boxes of the thread and
// replaces their button captions; here it only keeps the captions.
namespace System.Windows.Forms
{
    /// <summary>
    /// Button captions for the message boxes shown between Register and Unregister.
    /// </summary>
    public static class MessageBoxManager
    {
        public static string OK = "OK";
        public static string Cancel = "Cancel";
        public static string Yes = "Yes";
        public static string No = "No";

        /// <summary>
        /// Starts using the captions for the thread's message boxes (no hook here).
        /// </summary>
        public static void Register()
        {
        }

        /// <summary>
        /// Stops using the captions.
        /// </summary>
        public static void Unregister()
        {
        }
    }
}
