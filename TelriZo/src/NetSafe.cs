/*
 * Static wrappers over System.IO file calls that log each outcome and return false, or null for
 * GetFileInfo, on a missing file or an exception instead of throwing. MoveFile calls DeleteFile to
 * clear the destination when asked to overwrite.
 */
using System;
using System.IO;

namespace TelriZo
{
    public class NetSafe
    {
        /// <summary>
        /// Returns true only when the file existed and was deleted. A missing file logs a warning
        /// and returns false.
        /// </summary>
        public static bool DeleteFile(string file)
        {
            try
            {
                Logger.LogInfo("Deleting file " + file);
                if (File.Exists(file))
                {
                    File.Delete(file);
                    Logger.LogInfo("Deleted file " + file);
                    return true;
                }

                Logger.LogWarning(string.Format("Unable to delete {0}.  File does not exist", file));

                return false;
            }
            catch (System.Exception e)
            {
                Logger.LogError(string.Format("Exception deleting {0}: {1}", file, e.Message));

                return false;
            }
        }

        /// <summary>
        /// With overwrite false, an existing destination makes File.Move throw, which is logged and
        /// returns false. With overwrite true, the destination is deleted first, and a missing
        /// destination only logs a warning.
        /// </summary>
        public static bool MoveFile(string fileSrc, string fileDst, bool overwrite)
        {
            try
            {
                Logger.LogInfo(string.Format("Moving file {0} to {1}", fileSrc, fileDst));
                if (File.Exists(fileSrc))
                {
                    if (overwrite)
                    {
                        // DeleteFile's result is ignored. If the destination still exists
                        // afterwards, File.Move throws and the move returns false.
                        DeleteFile(fileDst);
                    }

                    File.Move(fileSrc, fileDst);
                    Logger.LogInfo(string.Format("Moved file {0} to {1}", fileSrc, fileDst));

                    return true;
                }

                Logger.LogWarning(string.Format("Unable to move {0}.  File does not exist", fileSrc));

                return false;
            }
            catch (System.Exception e)
            {
                Logger.LogError(string.Format("Exception moving {0} to {1}: {2}",
                                                                    fileSrc,
                                                                    fileDst,
                                                                    e.Message));

                return false;

            }
        }

        public static bool FileExists(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    Logger.LogDebug(string.Format("File exists: {0}", file));
                    return true;
                }

                // A missing file is logged at error level, unlike DeleteFile and MoveFile, which
                // log a warning.
                Logger.LogError(string.Format("File does not exist: {0}", file));

                return false;
            }
            catch(System.Exception e)
            {
                Logger.LogError(string.Format("Exception checking if file {0} exists: {1}", file, e.Message));
                return false;
            }
           

        }

        public static FileInfo GetFileInfo(string file)
        {
            FileInfo fileInfo = null;
            try
            {
                // FileInfo does not require the file to exist, so null is returned only when this
                // constructor throws for the path.
                fileInfo = new FileInfo(file);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Exception obtaining FileInfo: " + e.Message);
            }

            return fileInfo;
        }        
    }    
}
