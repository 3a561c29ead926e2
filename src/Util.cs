/*
 * Static helpers used across the program: a timestamped log file, reading files that another
 * process holds open, Unix timestamps, the server region stored in the saved variables, and
 * shortcuts to this program. GetServerRegion reads through ReadFile. The log path and both
 * shortcut methods are built from the running assembly's location, so they follow wherever the
 * program file sits. The log file is the one state written from several callers, and a single lock
 * guards it.
 */
using System;
using System.IO;
using System.Reflection;
using ESOTradeDesktop.LuaModels;

namespace ESOTradeDesktop
{
    public static class Util
    {
        /// <summary>
        /// One lock for every writer, so two threads of this process never append to the log at the
        /// same time.
        /// </summary>
        private static readonly object LogLock = new object();
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static string ProgramPath => Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// The log goes into the program's own folder. If that folder can't be written, LogMsg
        /// throws.
        /// </summary>
        private static string LogPath => Path.Combine(Path.GetDirectoryName(ProgramPath), "ESOTradeDesktop.log");

        public static void LogError(Exception ex)
        {
            LogMsg(ex.ToString());
        }

        public static void LogMsg(string msg)
        {
            lock (LogLock) {
                // Writes one line per call in local time. AppendAllText creates the file when it
                // is missing.
                File.AppendAllText(LogPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, msg, Environment.NewLine));
            }
        }

        /// <summary>
        /// Reads the whole file while the game may still hold it open for writing.
        /// </summary>
        public static string ReadFile(string path)
        {
            // Sharing ReadWrite and Delete lets the open succeed while the writer keeps the file
            // open. A narrower share mode fails with a sharing violation.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        public static long UtcDateTimeToTimeStamp(DateTime dateTime)
        {
            // A DateTime of Unspecified kind counts as local time here. The cast drops the
            // fraction, so 90.7 seconds after the epoch gives 90.
            return (long)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// The region that the add-on recorded in the saved variables; Unknown when there is no
        /// file or no account records one.
        /// </summary>
        public static ServerRegion GetServerRegion()
        {
            var path = Path.Combine(Constants.SavedVariableDirectory, Constants.SavedVariableFileName);
            if (!File.Exists(path))
                return ServerRegion.Unknown;

            var content = ReadFile(path);
            // Text before the first brace, such as a variable name and "=", is cut off, so the
            // deserializer receives text that begins with the table.
            int tableStart = content.IndexOf("{");
            if (tableStart == -1)
                return ServerRegion.Unknown;

            // Errors from the deserializer are not caught here and reach the caller.
            var savedVarModel = new Lua.LuaSerializer().Deserialize<SavedVarModel>(content.Substring(tableStart));
            if (savedVarModel.Default != null) {
                // The first account yielded whose region is not Unknown decides. Accounts without
                // a recorded region are skipped.
                foreach (var account in savedVarModel.Default.Values) {
                    if (account.AccountWide != null && account.AccountWide.ServerRegion != ServerRegion.Unknown)
                        return account.AccountWide.ServerRegion;
                }
            }
            return ServerRegion.Unknown;
        }

        /// <summary>
        /// Puts a shortcut to this program, started in its own folder, into the given folder
        /// (Windows shell link, so Windows only).
        /// </summary>
        public static void CreateShortCut(Environment.SpecialFolder folder, string arguments = null)
        {
            // Because throwOnError is true, a missing WScript.Shell class throws instead of giving
            // null.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            // The path is fixed per folder, so creating the shortcut again saves over the same
            // file.
            dynamic shortcut = shell.CreateShortcut(ShortCutPath(folder));
            shortcut.TargetPath = ProgramPath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(ProgramPath);
            shortcut.Arguments = arguments ?? string.Empty;
            shortcut.Save();
        }

        public static void RemoveShortCut(Environment.SpecialFolder folder)
        {
            // A missing shortcut is ignored, so removing it twice does nothing.
            var path = ShortCutPath(folder);
            if (File.Exists(path))
                File.Delete(path);
        }

        private static string ShortCutPath(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), Constants.ApplicationName + ".lnk");
        }
    }
}
