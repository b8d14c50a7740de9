/*
 * Wraps File and Directory calls so that deleting, copying, moving and removing directories are
 * traced through SumoLogger before the call runs. Exists, DirectoryExists and Open pass straight
 * through without logging. IgnoreFile picks out files to skip by attribute and name prefix.
 */
using System;
using System.IO;

namespace Sumo.Support.Logging
{
    public static class SumoFileHandler
    {
        #region operations

        public static void Delete(string path)
        {
            // The message is built before the delete, so a failing File.Delete still leaves its
            // trace line. In builds without DEBUG the whole call is dropped, because this LogTrace
            // overload is conditional.
            SumoLogger.LogTrace(LogCategory.GUI_OPERATION, "Deleting file: " + path);
            File.Delete(path);
        }

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static void Copy(string src, string dest, bool overwrite = true)
        {
            SumoLogger.LogTrace(LogCategory.GUI_OPERATION, string.Format("Copy file: {0} to {1}", src, dest));
            // overwrite defaults to true, so an existing destination is replaced unless the caller
            // passes false.
            File.Copy(src, dest, overwrite);
        }

        public static FileStream Open(string filename, FileMode filemode, FileAccess fileaccess, FileShare fileshare)
        {
            return File.Open(filename, filemode, fileaccess, fileshare);
        }

        public static void Move(string src, string dest)
        {
            SumoLogger.LogTrace(LogCategory.GUI_OPERATION, string.Format("Move file: {0} to {1}", src, dest));
            File.Move(src, dest);
        }

        public static void DeleteDirectory(string directory, bool recursive)
        {
            SumoLogger.LogTrace(LogCategory.GUI_OPERATION, string.Format("Delete directory: {0}", directory));
            // With recursive false, Directory.Delete throws IOException if the directory is not
            // empty.
            Directory.Delete(directory, recursive);
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example "~data.xlsx" is skipped by the
        /// prefix rule even when not hidden, and "._notes" by the second prefix.
        /// </summary>
        public static bool IgnoreFile(FileInfo f)
        {
            if (f.Attributes.HasFlag(FileAttributes.Hidden)) return true;                       // hidden file
            if (f.Name.StartsWith("~")) return true;                                            // temporary file
            if (f.Name.StartsWith("._")) return true;                                           // mac metadata file
            return false;
        }

        #endregion
    }
}
