/*
 * Provides the shared file logger and the model checks that the other classes use. Every log level
 * goes through one locked append to DogSquad.log in the scripts folder. DEBUG lines are written
 * only while DebugLoggingEnabled is set, and both Initialize and DogConfiguration.Load assign that
 * flag. Model resolution tries a preferred name first, then a fixed list of dog models, and
 * verifies each one with VerifyCanineModel before returning it.
 */
using System;
using System.IO;
using GTA;

namespace DogSquad
{
    public static class CompatibilityChecks
    {
        /// <summary>
        /// Set once in the static constructor, which runs before any logging call.
        /// </summary>
        private static readonly string LogFilePath;
        /// <summary>
        /// Serializes directory creation and appends, so lines from concurrent callers do not
        /// interleave.
        /// </summary>
        private static readonly object LogLock = new object();

        private static bool _debugLoggingEnabled = false;
        public static bool DebugLoggingEnabled
        {
            get { return _debugLoggingEnabled; }
            set { _debugLoggingEnabled = value; }
        }

        static CompatibilityChecks()
        {
            LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "DogSquad.log");
        }

        public static void Initialize(bool debugEnabled)
        {
            DebugLoggingEnabled = debugEnabled;
            LogInfo("=== DogSquad: Six Loyal Companions Initialized ===");
            LogInfo(string.Format("ScriptHookVDotNet Version: {0}", typeof(Script).Assembly.GetName().Version));
            LogInfo(string.Format("Base Directory: {0}", AppDomain.CurrentDomain.BaseDirectory));
        }

        public static void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        public static void LogWarning(string message)
        {
            WriteLog("WARN", message);
        }

        /// <summary>
        /// When an exception is passed, its message and stack trace are added to the same entry,
        /// with the stack trace after a newline.
        /// </summary>
        public static void LogError(string message, Exception ex = null)
        {
            string details = message;
            if (ex != null)
            {
                details = string.Format("{0} | Exception: {1}\nStackTrace: {2}", message, ex.Message, ex.StackTrace);
            }
            WriteLog("ERROR", details);
        }

        public static void LogDebug(string message)
        {
            if (DebugLoggingEnabled)
            {
                WriteLog("DEBUG", message);
            }
        }

        /// <summary>
        /// Each call opens, appends to and closes the file, writing one line in the form
        /// "[timestamp] [LEVEL] text". Every failure, including I/O errors, is swallowed, so
        /// logging never throws back into the caller.
        /// </summary>
        private static void WriteLog(string level, string message)
        {
            try
            {
                lock (LogLock)
                {
                    string dir = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logLine = string.Format("[{0}] [{1}] {2}{3}", timestamp, level, message, Environment.NewLine);
                    File.AppendAllText(LogFilePath, logLine);
                }
            }
            catch
            {
                // Silently ignore logging failures to avoid crashing game context
            }
        }

        /// <summary>
        /// The out model is assigned before any check, so callers get a Model even when false is
        /// returned. To pass, the model must be valid and also present in the CD image.
        /// </summary>
        public static bool VerifyCanineModel(string modelName, out Model verifiedModel)
        {
            verifiedModel = new Model(modelName);
            if (!verifiedModel.IsValid)
            {
                LogWarning(string.Format("Model '{0}' is not valid in this game build.", modelName));
                return false;
            }
            if (!verifiedModel.IsInCdImage)
            {
                LogWarning(string.Format("Model '{0}' is not present in game CD image.", modelName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or empty preferred name skips straight to the fallback list. That list is tried
        /// in order, and the first model that verifies is returned.
        /// </summary>
        public static Model GetSafeCanineModel(string preferredName)
        {
            Model model;
            if (!string.IsNullOrEmpty(preferredName) && VerifyCanineModel(preferredName, out model))
            {
                LogInfo(string.Format("Using preferred canine model: '{0}'", preferredName));
                return model;
            }

            string[] fallbacks = new string[] { "a_c_chop", "a_c_rottweiler", "a_c_retriever", "a_c_shepherd", "a_c_husky", "a_c_poodle" };
            foreach (string fb in fallbacks)
            {
                if (VerifyCanineModel(fb, out model))
                {
                    LogInfo(string.Format("Gracefully fell back to verified canine model: '{0}'", fb));
                    return model;
                }
            }

            // When nothing verifies, an error is logged and an unverified chop model is still
            // returned, so callers always receive a Model.
            LogError("No verified canine model could be resolved from GTA V archives.");
            return new Model("a_c_chop"); // Ultimate fallback
        }
    }
}
