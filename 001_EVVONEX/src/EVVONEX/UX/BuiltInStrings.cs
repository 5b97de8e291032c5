/*
 * Supplies the client's built-in user-facing text as one shared object that is created lazily
 * through Instance. The setter can swap in a whole replacement object, and because every field is
 * a public, writable instance field, single strings can also be overwritten. Some strings are
 * composite format templates with {0} and {1} placeholders in the form string.Format accepts.
 */
using System;

namespace EVVONEX.UX
{
    public sealed class BuiltInStrings
    {
        /// <summary>
        /// Stays null until Instance is first read or explicitly assigned.
        /// </summary>
        private static BuiltInStrings sInstance;

        public string EMPTY_STRING = string.Empty;
        public string TAP_TO_PLAY = "Tap To Play";

        public string APP_NAME = "Anvil";
        public string ERROR = "Error";
        public string CONNECT_FAILED = "Failed to connect to the server. Check your connection and try again.";
        public string UNSUPPORTED_VERSION = "Unsupported Version";
        public string VERSION_OUTDATED_MSG = "Your client version is out of date. Update to the latest version.";
        public string BUTTON_OK = "OK";
        public string BUTTON_CANCEL = "Cancel";
        public string BUTTON_TRY_AGAIN = "Try Again";
        public string CONNECTING = "Connecting";
        public string PROTODATA_VERSION_OUTDATED_MSG = "Anvil just got better!"; // Title
        public string GO_TO_STORE = "Store";
        public string UNABLE_TO_DOWNLOAD_CONTENT = "Unable to download content. Please try again later.";
        public string FEEDBACK_SUBJECT = "Feedback";
        public string FEEDBACK_DEFAULT_MESSAGE = "Enter message";
        public string AUTHENTICATION_FAILED = "Authentication Failed. Press OK to restart.";
						   
		// Resource Downloading
		public string DOWNLOAD_PROMPT_TITLE = "Starting Download";
		/// <summary>
		/// The prompt is split so a size can go between the two parts: MESSAGE_1 + "120" +
		/// MESSAGE_2 reads "...approximately 120 MB of data...".
		/// </summary>
		public string DOWNLOAD_PROMPT_MESSAGE_1 = "Updates are here!  We are about to download approximately ";
		public string DOWNLOAD_PROMPT_MESSAGE_2 = " MB of data.  Consider connecting to WiFi first if you are on a limited data plan.";
		/// <summary>
		/// Formatting with 12 and 40 yields "LOADING... (12MB/40MB)"; {0} is the amount done and
		/// {1} is the total.
		/// </summary>
		public string DOWNLOAD_STATUS_MESSAGE = "LOADING... ({0}MB/{1}MB)";
        public string DOWNLOAD_PROTODATA_STATUS_MESSAGE = "DOWNLOADING GAME DATA"; // Needs for a progress bar of size 1. This means we only know the flat process, and not a MB update.
		public string DISK_FULL_MESSAGE = "There is not enough space to download this content. You can manage your storage using the Settings app.";        
						   
		// Resource Processing
		public string UNPACKING_ASSETS = "UNPACKING CONTENT";
		public string PROCESSING_ASSETS = "PROCESSING CONTENT";

        // PushNotifications
        public string NOTIFICATION_FULL_RESOURCE = "You've got some {0} ready to collect! Don't let any go to waste!"; // {0} Should be filled with the resource name (like Food) or plural (like Food and Ork)
        public string NOTIFICATION_INACTIVE_ONE_DAY = "Don't lose your place in line to Olympus! Get back to fighting!";
        public string NOTIFICATION_INACTIVE_ONE_WEEK = "Make your mark in the Odyssey. Get back into the fight!";
        public string NOTIFICATION_ALERT_ACTION = "Play";


        public string NOTIFICATION_CONSTRUCTION_FINISHED = "Your {0} finished construction!"; // Fill with name of building in game
        public string NOTIFICATION_BUILDING_FINISHED = "Your {0} finished upgrading!"; // Fill with name of building in game


        /// <summary>
        /// {0} is the level of the synced player and {1} the level of the player on this device,
        /// matching the Restore and Replace buttons below.
        /// </summary>
        public string GAMESTATE_ALREADY_EXISTS = "We found a Level {0} player synced to your account. You may 'Restore' your synced progress, or 'Replace' it with the Level {1} player from this device.";
        /// <summary>
        /// "Replace" keeps the local player and "Restore" keeps the synced one, as the
        /// GAMESTATE_ALREADY_EXISTS text describes.
        /// </summary>
        public string BUTTON_USE_LOCAL = "Replace";
        public string BUTTON_USE_SYNCED = "Restore";

        /// <summary>
        /// {0} is the level being replaced and {1} is the newer level that replaces it.
        /// </summary>
        public string GAMESTATE_CONTINUE_CONFIRM = "Are you sure you want to replace your Level {0} player with the newer Level {1} player?";
        public string GAMESTATE_SYNC_CONFIRM = "Awesome, welcome back! So... you want to restore your Level {0} player account, right?";
        public string BUTTON_YES = "Yes";
        public string BUTTON_NO = "No";




        public static BuiltInStrings Instance
        {
            get
            {
                // The object is built on the first read, and every later read returns that same
                // object until the setter replaces it.
                if (sInstance == null)
                    sInstance = new BuiltInStrings();
                return sInstance;
            }

            set
            {
                // Assigning null makes the next read build a fresh default instance.
                sInstance = value;
            }
        }
    }
}
