/*
 * Trims the output folder each day at midnight when the daily cleanup setting is on, or on demand
 * with force. The static constructor subscribes to EslActionEventWatcher.DailyMidnightEvent, so
 * the midnight runs start only after the class is first used. A cleanup first keeps at most 50 log
 * files. While the folder is over 100 MB, it then deletes the oldest root files, sparing database
 * files, CSV lists, private keys and one .tmp per kept file. Finally it prunes the Processed
 * folder by size and down to 100 files. Freed bytes are passed along in clearedSpace, so each
 * later step knows how much is still owed.
 */
namespace Mivanix.EslControl
{
    public static class OutputFolderCleaner
    {
        static OutputFolderCleaner()
        {
            EslActionEventWatcher.DailyMidnightEvent += MidnightFolderCleaner;
        }

        private static void MidnightFolderCleaner(object? sender, EventArgs e, DateTime triggerDate)
        {
            RunCleanUpOutputRoutine();
        }

        public static void RunCleanUpOutputRoutine(bool force = false)
        {
            // force runs the cleanup even when DailyCleanupOfOutputFolder is off.
            if (Properties.Settings.Default.DailyCleanupOfOutputFolder || force)
                CleanUpOutputFolder();
        }

        /// <summary>
        /// Returns -1 when the output folder is missing; otherwise returns the total bytes of all
        /// files in it and in its subfolders.
        /// </summary>
        public static long SizeOfOutputFolder()
        {
            if (!Directory.Exists(Properties.Settings.Default.NormalizedOutputFolder))
                return -1;

            DirectoryInfo d = new DirectoryInfo(Properties.Settings.Default.NormalizedOutputFolder);
            long Size = 0;
            // Add file sizes.
            foreach (FileInfo fi in d.GetFiles())
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            foreach (DirectoryInfo di in d.GetDirectories())
            {
                Size += SizeOfFolder(di);
            }
            return Size;
        }

        /// <summary>
        /// Recurses through every subfolder. A folder that does not exist gives -1.
        /// </summary>
        public static long SizeOfFolder(DirectoryInfo d)
        {
            if (!d.Exists)
                return -1;

            long Size = 0;
            // Add file sizes.
            foreach (FileInfo fi in d.GetFiles())
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            foreach (DirectoryInfo di in d.GetDirectories())
            {
                Size += SizeOfFolder(di);
            }
            return Size;
        }

        /// <summary>
        /// The default limit is 100 MB (104857600 bytes). Example: a 130 MB folder gives
        /// bytesToClear 31457280. A 60 MB folder gives a negative value, so the root step is
        /// skipped and Processed is trimmed only by file count.
        /// </summary>
        private static void CleanUpOutputFolder(long maxAllowedSizeInBytes = 104857600)//100MB = 104857600
        {
            try
            {
                if (!Directory.Exists(Properties.Settings.Default.NormalizedOutputFolder))
                    return;

                // bytesToClear is measured before any deletion and counts log and Processed files
                // too, so space freed by the log step counts toward it.
                long bytesToClear = SizeOfOutputFolder() - maxAllowedSizeInBytes;
                long clearedSpace = 0;

                // Cleanup Log files first
                CleanUpLogFolder(ref clearedSpace, maxLogFilesToKeep: 50);

                // Cleanup root of Output folder when still needed
                if (clearedSpace < bytesToClear)
                    CleanUpOutputRootFolder(bytesToClear, ref clearedSpace);
                // Cleanup /Processed folder when still needed. This folder contains all processed Inputfiles.
                CleanUpOutputProcessed(bytesToClear, ref clearedSpace);

            }
            catch (Exception ex)
            {
                EslController.LogException("Cleaning up Output folder failed. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the least recently written log files until at most maxLogFilesToKeep remain, and
        /// never touches EslServerLog.sqlite3. It works by count, not size; for example, 53 files
        /// lose their 3 oldest. Freed bytes are still added to clearedSpace.
        /// </summary>
        private static void CleanUpLogFolder(ref long clearedSpace, int maxLogFilesToKeep = 50)
        {
            try
            {
                if (!Directory.Exists(Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Log")))
                    return;

                List<FileInfo> Files = new DirectoryInfo(Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Log")).GetFiles()
                    .OrderBy(f => f.LastWriteTimeUtc)
                    .Where(f => !f.Name.Equals("EslServerLog.sqlite3", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                long size = 0;

                while (Files.Count > maxLogFilesToKeep)
                {
                    FileInfo Fi = Files.First();
                    string path = Fi.FullName;
                    size = Fi.Length;

                    try
                    {
                        File.Delete(path);
                        // Space is counted only when the file is really gone after Delete. The
                        // file leaves the list either way, so a locked file cannot stall the loop.
                        if (!File.Exists(path))
                            clearedSpace += size;
                    }
                    catch (Exception ex)
                    {
                        // Continue with next file
                        EslController.LogMessage("Cleaning up Output/Log. Could not remove file " + Fi.Name + ". Reason: " + ex.Message);
                    }

                    Files.Remove(Fi);
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Cleaning up Output/Log folder failed. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps .csv, .sqlite, .sqlite3 and .db files (extensions compared case-sensitively) and
        /// files whose names start with privatekey. For each kept file it also keeps the newest
        /// .tmp whose name starts with that file's base name. All other root files are deleted
        /// oldest first until clearedSpace reaches bytesToClear.
        /// </summary>
        private static void CleanUpOutputRootFolder(long bytesToClear, ref long clearedSpace)
        {
            try
            {
                List<string> filesToKeep = new List<string>();
                DirectoryInfo D = new DirectoryInfo(Properties.Settings.Default.NormalizedOutputFolder);
                var labels = D.GetFiles().Where(n => !n.Extension.Equals(".tmp")).ToArray();

                // Label list
                foreach (FileInfo f in labels)
                {
                    if (f.Extension.Equals(".csv") || f.Extension.Equals(".sqlite") || f.Extension.Equals(".sqlite3") || f.Extension.Equals(".db") || f.Name.StartsWith("privatekey", StringComparison.OrdinalIgnoreCase))
                        filesToKeep.Add(f.Name);
                }

                // The count is fixed before the loop, so .tmp names added inside it are not used
                // as prefixes themselves.
                int c = filesToKeep.Count;
                for (int i = 0; i < c; i++)
                {
                    string xmlFileName = Path.GetFileNameWithoutExtension(filesToKeep[i]);
                    // Sorted newest first, so the break keeps only the most recent matching .tmp.
                    // For list.csv, if list_1.tmp is newer than list_0.tmp, list_1.tmp is kept.
                    var tmpFile = D.GetFiles("*.tmp").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                    foreach (FileInfo f in tmpFile)
                    {
                        if (f.Name.StartsWith(xmlFileName))
                        {
                            filesToKeep.Add(f.Name);
                            break;
                        }
                    }
                }

                long size = 0;

                // This list includes .tmp files, so .tmp files not kept above can be deleted.
                // Subfolders are not entered.
                var files = D.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToArray();
                foreach (FileInfo Fi in files)
                {
                    if(clearedSpace >= bytesToClear)
                        break;

                    if (!filesToKeep.Contains(Fi.Name))
                    {                        
                        size = Fi.Length;
                        try
                        {
                            File.Delete(Fi.FullName);
                            if (!File.Exists(Fi.FullName))
                                clearedSpace += size;                            
                        }
                        catch (Exception ex)
                        {
                            // Continue with next file
                            EslController.LogMessage("Cleaning up Output. Could not remove file " + Fi.Name + ". Reason: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Cleaning up Output root folder failed. Reason: " + ex.Message);
            }
        }

        /* Clears the contents in a directory until bytesToClear is clared or until the max number of allowed files inside 
         * the folder is met(note: this is always I.F. when no bytesToClear parameter is passed with a value) 
         */
        private static void CleanUpOutputProcessed(long bytesToClear, ref long clearedSpace, int maxFilesAllowedInFolder = 100)
        {
            try
            {
                if (!Directory.Exists(Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Processed")))
                    return;

                long size = 0;

                List<FileInfo> Files = new DirectoryInfo(Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Processed")).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();

                // Deletes the oldest files while space is still owed or more than
                // maxFilesAllowedInFolder files remain. Example: 120 files with nothing owed loses
                // its 20 oldest. When space is owed, deletion goes past the file limit until the
                // debt is met or the folder is empty.
                while (Files.Any() && (clearedSpace < bytesToClear || Files.Count > maxFilesAllowedInFolder))
                {
                    FileInfo Fi = Files.First();
                    string path = Fi.FullName;
                    size = Fi.Length;

                    try
                    {
                        File.Delete(path);
                        if (!File.Exists(path))
                            clearedSpace += size;
                    }
                    catch
                    {
                        // Continue with next file
                    }

                    // The file is removed from the list even when Delete throws, so the loop
                    // always ends.
                    Files.Remove(Fi);
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Cleaning up Output/Processed folder failed. Reason: " + ex.Message);
            }
        }
    }
}
