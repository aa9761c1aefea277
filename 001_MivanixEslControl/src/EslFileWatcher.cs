/*
 * Watches the configured input folder for dropped files and the template folder for edits, and
 * sends each input file, by extension and name, to link import, product CSV merge, template move,
 * backup or config import, SQL execution, firmware update or image generation. Input-folder
 * callbacks only put full paths into ChangedFileList. A single background thread started by Start
 * takes one path per half-second pass and calls FileSystemWatcher_ProcessFile. Template-folder
 * callbacks only stamp TemplatesLastChanged or FontFileLastChanged, and the same thread acts on
 * those stamps once they are a minute old. Pause and Resume gate both paths, so file moves made by
 * this class are not counted again as template edits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// All state is static, so there is one watcher pair, one queue and one processing thread per
    /// process, and Start, Stop, Pause and Resume all act on that shared state.
    /// </summary>
    public class EslFileWatcher
    {
        /// <summary>
        /// First-in, first-out queue of input paths waiting to be processed. Callbacks append under
        /// lock(ChangedFileList) and skip a path that is already waiting, and the processing thread
        /// takes index 0 under the same lock. A file created as A and renamed to B before it is
        /// taken queues both paths; A no longer exists and is dropped by the File.Exists check.
        /// </summary>
        static List<String> ChangedFileList = new List<String>();
        /// <summary>
        /// UTC time of the latest relevant template-folder change, or DateTime.MinValue when no
        /// change is pending; read and written only through PossibleTemplateFileChanged.
        /// </summary>
        static DateTime TemplatesLastChanged = DateTime.MinValue;
        /// <summary>
        /// Pending font marker: holds the change time plus 10 seconds (see
        /// PossibleFontFileChanged), or DateTime.MinValue when no font install is pending.
        /// </summary>
        static DateTime FontFileLastChanged = DateTime.MinValue;
        /// <summary>
        /// Created lazily in Start and kept afterwards, so a later Start reuses the same object.
        /// </summary>
        static FileSystemWatcher fileSystemWatcher_InputFolder;
        static FileSystemWatcher fileSystemWatcher_TemplateFolder;
        /// <summary>
        /// Serialises Pause and Resume, so the check-and-set of Paused and the delayed-resume stamp
        /// are not interleaved between callers.
        /// </summary>
        static readonly object _pauseLock = new object();
        /// <summary>
        /// Volatile because the watcher callback threads and the processing thread read it without
        /// taking _pauseLock. While it is true, the processing thread skips its queue and stamp
        /// checks, and CheckTemplateFileChange ignores every event.
        /// </summary>
        internal static volatile bool Paused = false;
        /// <summary>
        /// UTC instant before which template-folder events are ignored. Resume sets it 5 seconds
        /// ahead, so file system events that trail a move made while paused are not counted as
        /// edits.
        /// </summary>
        internal static DateTime TemplateChangedDelayedResume = DateTime.MinValue;
        /// <summary>
        /// Compared case-insensitively against Path.GetExtension output, so "Layout.XML" and
        /// "logo.Png" both count as template files.
        /// </summary>
        private static readonly HashSet<string> AllowedTemplateFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xml", ".bmp", ".png", ".gif"
        };

        /// <summary>
        /// Font extensions count only when CheckTemplateFileChange is called with checkFonts true,
        /// which deletions do not do.
        /// </summary>
        private static readonly HashSet<string> AllowedFontFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".ttf", ".otf", ".ttc"
        };

        /// <summary>
        /// Replaced with a new Thread on every Start; Pause polls its state and Stop waits for it
        /// to end.
        /// </summary>
        private static Thread ProcessFileThread;

        /// <summary>
        /// Loop condition of the processing thread. It is volatile so the false written by Stop is
        /// seen by that thread without a lock.
        /// </summary>
        private static volatile bool running;

        /// <summary>
        /// Raised only after an SQL file from the input folder has been executed.
        /// </summary>
        public static event DataEventDelegate LinkDataChangedEvent;
        /// <summary>
        /// Raised after an SQL import and after a merged product CSV has updated its linked ESLs.
        /// </summary>
        public static event DataEventDelegate DatabaseChangedEvent;
        /// <summary>
        /// Raised only when a template move has emptied and removed the Templates folder inside the
        /// input folder.
        /// </summary>
        public static event TemplateEventDelegate TemplateChangedEvent;
        /// <summary>
        /// Creates missing input and output folders, configures both watchers and starts the
        /// processing thread. Any exception from this setup is logged, and the thread is then not
        /// started.
        /// </summary>
        public static void Start()
        {
            try
            {
                // A missing input folder is created. If that fails, the method logs and returns
                // before any watcher or the thread is set up, so nothing is watched.
                if (!Directory.Exists(Settings.Default.NormalizedInputFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.NormalizedInputFolder);
                    }
                    catch
                    {
                        EslController.LogFatalException("Configured Input-folder does not exist: " + Settings.Default.NormalizedInputFolder, "Warning");
                        return;
                    }
                }
                // The output folder gets the same treatment, and a failure to create it likewise
                // stops Start before anything is watched.
                if (!Directory.Exists(Settings.Default.NormalizedOutputFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.Default.NormalizedOutputFolder);
                    }
                    catch
                    {
                        EslController.LogFatalException("Configured Output-folder does not exist: " + Settings.Default.NormalizedOutputFolder, "Warning");
                        return;
                    }
                }

                // A second Start reuses this object and adds the handlers again. Stop removes
                // them, so Stop must run between two Starts for each event to be handled once.
                if (fileSystemWatcher_InputFolder == null)
                {
                    fileSystemWatcher_InputFolder = new FileSystemWatcher();
                }
                // Properties are set between BeginInit and EndInit, so they take effect together
                // when initialisation ends.
                fileSystemWatcher_InputFolder.BeginInit();
                // "*" matches every name, including files that have no extension.
                fileSystemWatcher_InputFolder.Filter = "*";
                // 64 KB buffer for pending notifications, so a burst of dropped files is less
                // likely to overflow the watcher's queue.
                fileSystemWatcher_InputFolder.InternalBufferSize = 65536;
                // Subdirectories are watched so that files arriving under Input\Templates\... are
                // queued and later moved by the Templates branch of FileSystemWatcher_ProcessFile.
                fileSystemWatcher_InputFolder.IncludeSubdirectories = true;
                fileSystemWatcher_InputFolder.Path = Settings.Default.NormalizedInputFolder;
                // Only name changes are watched, so only Created and Renamed fire. A file
                // rewritten in place under the same name raises nothing here.
                fileSystemWatcher_InputFolder.NotifyFilter = (NotifyFilters.DirectoryName | NotifyFilters.FileName);
                fileSystemWatcher_InputFolder.Created += FileSystemWatcher_InputFolder_Created;
                fileSystemWatcher_InputFolder.Renamed += FileSystemWatcher_InputFolder_Renamed;
                fileSystemWatcher_InputFolder.EnableRaisingEvents = true;
                fileSystemWatcher_InputFolder.EndInit();

                if (fileSystemWatcher_TemplateFolder == null)
                {
                    fileSystemWatcher_TemplateFolder = new FileSystemWatcher();
                }
                fileSystemWatcher_TemplateFolder.BeginInit();
                // Every file name is passed on; the extension filtering happens in
                // CheckTemplateFileChange.
                fileSystemWatcher_TemplateFolder.Filter = "*.*";
                fileSystemWatcher_TemplateFolder.InternalBufferSize = 65536;
                fileSystemWatcher_TemplateFolder.IncludeSubdirectories = true;
                // The template folder is not created here. If it does not exist, assigning Path
                // throws, the outer catch logs the message and the processing thread is not
                // started.
                fileSystemWatcher_TemplateFolder.Path = Settings.Default.NormalizedTemplateFolder;
                // Size and LastWrite are included so that editing an existing template or font
                // raises Changed, not only adds, renames and deletes.
                fileSystemWatcher_TemplateFolder.NotifyFilter = (NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite);
                fileSystemWatcher_TemplateFolder.Created += FileSystemWatcher_TemplateFolder_Created;
                fileSystemWatcher_TemplateFolder.Renamed += FileSystemWatcher_TemplateFolder_Renamed;
                fileSystemWatcher_TemplateFolder.Deleted += FileSystemWatcher_TemplateFolder_Deleted;
                fileSystemWatcher_TemplateFolder.Changed += FileSystemWatcher_TemplateFolder_Changed;
                fileSystemWatcher_TemplateFolder.EnableRaisingEvents = true;
                fileSystemWatcher_TemplateFolder.EndInit();

                // running is set before the thread starts, so the loop does not end on its first
                // check.
                ProcessFileThread = new Thread(new ThreadStart(ProcessChangedFilesThread))
                {
                    Name = "ProcessFileThread"
                };
                running = true;
                ProcessFileThread.Start();
            }
            catch (Exception e)
            {
                EslController.LogException(e.Message);
            }
        }
        /// <summary>
        /// Sets Paused once, then polls every 10 ms until the processing thread reports
        /// WaitSleepJoin, which it does while inside its 500 ms sleep, for at most 1000 polls
        /// (about 10 seconds). A Pause while already paused returns at once without waiting.
        /// </summary>
        public static void Pause()
        {
            lock (_pauseLock)
            {
                if (Paused) return;
                Paused = true;
            }

            int timeout = 0;
            // A null thread counts as already waiting, so Pause before Start returns immediately.
            while ((ProcessFileThread?.ThreadState ?? ThreadState.WaitSleepJoin) != ThreadState.WaitSleepJoin)
            {
                Thread.Sleep(10);
                if (++timeout >= 1000)
                    break;
            }
        }

        /// <summary>
        /// Clears Paused unconditionally, so one Resume undoes any number of Pause calls. It also
        /// opens a 5-second window in which CheckTemplateFileChange still ignores events.
        /// </summary>
        public static void Resume()
        {
            lock (_pauseLock)
            {
                Paused = false;
                TemplateChangedDelayedResume = DateTime.UtcNow + TimeSpan.FromSeconds(5);
            }
        }


        /// <summary>
        /// True while a template change is pending. Setting it true restamps the time with UtcNow,
        /// so each further change restarts the one-minute wait in ProcessChangedFilesThread;
        /// setting false clears the stamp.
        /// </summary>
        public static bool PossibleTemplateFileChanged
        {
            get
            {
                return TemplatesLastChanged != DateTime.MinValue;
            }
            set
            {
                TemplatesLastChanged = value ? DateTime.UtcNow : DateTime.MinValue;
            }
        }
        /// <summary>
        /// Setting true stores UtcNow plus 10 seconds. With the one-minute test in the processing
        /// loop, fonts are installed only after about 70 seconds without another font change: a
        /// change at time t gives a stamp of t+10 s, and the install runs on the first pass after
        /// t+70 s.
        /// </summary>
        public static bool PossibleFontFileChanged
        {
            get
            {
                return FontFileLastChanged != DateTime.MinValue;
            }
            set
            {
                FontFileLastChanged = value ? DateTime.UtcNow + TimeSpan.FromSeconds(10) : DateTime.MinValue;
            }
        }
        /// <summary>
        /// Each pass handles at most one queued path, then checks the font and template stamps,
        /// then sleeps 500 ms, so ten dropped files take at least five seconds to clear. While
        /// Paused, a pass only sleeps, and queued paths stay in ChangedFileList until Resume.
        /// </summary>
        static void ProcessChangedFilesThread()
        {
            while (running)
            {
                if (!Paused)
                {
                    String filename = null;

                    lock (ChangedFileList)
                    {
                        if (ChangedFileList.Count > 0)
                        {
                            // The oldest path is taken under the lock, but the work runs outside
                            // it, so callbacks can keep queueing while a long import runs.
                            filename = ChangedFileList[0];
                            ChangedFileList.RemoveAt(0);
                        }
                    }

                    if (filename != null)
                    {
                        // Paths that have vanished, and directory paths reported by Created, are
                        // dropped here without further action.
                        if (File.Exists(filename))
                        {
                            FileSystemWatcher_ProcessFile(filename);
                        }
                    }

                    // Fonts are installed once the stored stamp (change time plus 10 s) is more
                    // than a minute old.
                    if (PossibleFontFileChanged && DateTime.UtcNow - FontFileLastChanged > TimeSpan.FromMinutes(1))
                    {
                        ImportExportHelper.InstallTemplateFonts();
                        // Cleared only after the install. The template flag, set alongside it by
                        // CheckTemplateFileChange, is handled by the next block.
                        PossibleFontFileChanged = false;
                    }

                    // Template changes trigger a full link refresh once the last change is more
                    // than a minute old.
                    if (PossibleTemplateFileChanged && DateTime.UtcNow - TemplatesLastChanged > TimeSpan.FromMinutes(1))
                    {
                        LinkTableHelper.UpdateLinks(true);
                    }

                }

                // Stop interrupts the thread. Catching ThreadInterruptedException ends the sleep
                // early, so the loop reads running again and exits.
                try
                {
                    Thread.Sleep(500);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }

        /// <summary>
        /// Detaches all handlers, clears running, interrupts the thread, then waits until it has
        /// finished, so an import already in progress completes first. The watcher objects are kept
        /// for reuse by a later Start.
        /// </summary>
        public static void Stop()
        {
            if (fileSystemWatcher_InputFolder != null)
            {
                fileSystemWatcher_InputFolder.Created -= FileSystemWatcher_InputFolder_Created;
                fileSystemWatcher_InputFolder.Renamed -= FileSystemWatcher_InputFolder_Renamed;
            }

            if (fileSystemWatcher_TemplateFolder != null)
            {
                fileSystemWatcher_TemplateFolder.Created -= FileSystemWatcher_TemplateFolder_Created;
                fileSystemWatcher_TemplateFolder.Renamed -= FileSystemWatcher_TemplateFolder_Renamed;
                fileSystemWatcher_TemplateFolder.Deleted -= FileSystemWatcher_TemplateFolder_Deleted;
                fileSystemWatcher_TemplateFolder.Changed -= FileSystemWatcher_TemplateFolder_Changed;
            }

            if (ProcessFileThread != null)
            {
                // running must be false before the interrupt, so the woken loop ends instead of
                // starting another pass.
                running = false;
                ProcessFileThread.Interrupt();

                // wait until the thread stopped.
                while (ProcessFileThread.IsAlive)
                {
                    Thread.Sleep(1);
                }
                ProcessFileThread.Join();
            }
        }

        /// <summary>
        /// Queues the new path once; a duplicate of a path still waiting is ignored.
        /// </summary>
        static void FileSystemWatcher_InputFolder_Created(object sender, FileSystemEventArgs e)
        {
            lock (ChangedFileList)
            {
                if (!ChangedFileList.Contains(e.FullPath))
                {
                    ChangedFileList.Add(e.FullPath);
                }
            }
        }

        /// <summary>
        /// A rename queues the new full path, so a file written under another name and renamed into
        /// place is processed under its final name.
        /// </summary>
        static void FileSystemWatcher_InputFolder_Renamed(object sender, RenamedEventArgs e)
        {
            lock (ChangedFileList)
            {
                if (!ChangedFileList.Contains(e.FullPath))
                {
                    ChangedFileList.Add(e.FullPath);
                }
            }
        }


        /// <summary>
        /// Template-folder callbacks only mark work for the processing thread and log it; nothing
        /// is loaded here.
        /// </summary>
        static void FileSystemWatcher_TemplateFolder_Created(object sender, FileSystemEventArgs e)
        {
            if (CheckTemplateFileChange(e.FullPath))
            {
                EslController.LogMessage("Template file added: " + e.FullPath);
            }
        }

        static void FileSystemWatcher_TemplateFolder_Renamed(object sender, RenamedEventArgs e)
        {
            if (CheckTemplateFileChange(e.FullPath))
            {
                EslController.LogMessage("Template file renamed: " + e.FullPath);
            }
        }

        /// <summary>
        /// Deletions pass checkFonts false, so removing a font file marks no change, while removing
        /// a template or image file still does.
        /// </summary>
        static void FileSystemWatcher_TemplateFolder_Deleted(object sender, FileSystemEventArgs e)
        {
            if (CheckTemplateFileChange(e.FullPath, false))
            {
                EslController.LogMessage("Template file deleted: " + e.FullPath);
            }
        }

        static void FileSystemWatcher_TemplateFolder_Changed(object sender, FileSystemEventArgs e)
        {
            if (CheckTemplateFileChange(e.FullPath))
            {
                EslController.LogMessage("Template file changed: " + e.FullPath);
            }
        }

        /// <summary>
        /// Returns true and sets the pending flags when events are not suppressed and the extension
        /// is a template one, or a font one when checkFonts is true. With no pause, "logo.PNG" sets
        /// only the template flag, while "a.ttf" sets both, so links are refreshed after fonts are
        /// installed.
        /// </summary>
        static bool CheckTemplateFileChange(string fullPath, bool checkFonts = true)
        {
            // Events are ignored while paused, during the 5-second window after Resume, and when
            // content is managed by an external solution.
            if (Paused || DateTime.UtcNow < TemplateChangedDelayedResume || DatabaseHelper.IsExternalContentManagementSolution)
            {
                return false;
            }

            // Path.GetExtension returns the dotted form such as ".xml", which matches the set
            // entries; a file with no extension matches neither set.
            var extension = Path.GetExtension(fullPath);
            if (AllowedTemplateFileExtensions.Contains(extension))
            {
                PossibleTemplateFileChanged = true;
                return true;
            }

            if (checkFonts && AllowedFontFileExtensions.Contains(extension))
            {
                PossibleTemplateFileChanged = true;
                PossibleFontFileChanged = true;
                return true;
            }

            return false;


        }


        /// <summary>
        /// Handles one file by extension and name and returns true when a branch reports success. A
        /// file that matches no branch returns false and stays where it is. Order matters: link
        /// CSVs are tested before product CSVs, and Templates paths before zip and xml, so an .xml
        /// under Input\Templates is moved, not rendered. Any exception is logged and gives false.
        /// </summary>
        static bool FileSystemWatcher_ProcessFile(String file)
        {
            try
            {
                if (!File.Exists(file)) return false;

                // An empty setting is replaced with ".csv" and written back to Settings, so later
                // calls see the default.
                if (String.IsNullOrEmpty(Settings.Default.CsvExtensions))
                    Settings.Default.CsvExtensions = ".csv";
                // Configured extensions are separated by '|' and compared in lower case;
                // ".csv|.TXT" gives [".csv", ".txt"].
                String[] csvExtensions = Settings.Default.CsvExtensions.ToLower().Split('|');

                // Waits, with 5000 as the limit passed to FileHelper.WaitReady, for the file to
                // become accessible. A negative result is logged and the file is left in place.
                if (FileHelper.WaitReady(file, 5000) < 0)
                {
                    EslController.LogException("File access error: " + file);
                    return false;
                }

                // Link files have an extension containing ".csv" and a base name containing "link"
                // in any case, such as "Links2.csv" or "newlinks.CSV".
                if ((Path.GetExtension(file).ToLower().Contains(".csv")) && (Path.GetFileNameWithoutExtension(file).ToLower().Contains("link")))
                {
                    return FileSystemWatcher_ProcessLinkFile(file) < 0 ? false : true;
                }
                // Product CSVs have an extension containing one of the configured entries and a
                // name without "link". With ".csv|.txt", "prices.txt" matches because
                // ".txt".Contains(".txt") is true.
                if ((csvExtensions.Any(Path.GetExtension(file).ToLower().Contains)) && (!Path.GetFileNameWithoutExtension(file).ToLower().Contains("link")))
                {
                    return FileSystemWatcher_ProcessCsvFile(file) < 0 ? false : true;
                }

                // Files below a "Templates" directory component (Input\Templates\...) are moved
                // into the template folder. The match is case-sensitive.
                if (file.Contains(Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar))
                {
                    try
                    {
                        // Both watchers are paused so the move is not seen as a template edit or a
                        // data change; the finally block resumes them even when the move fails.
                        Pause();
                        EslDatabaseWatcher.Pause();

                        EslController.LogMessage("Processing Template file: " + file);
                        string TemplateRootPath = Path.Combine(Settings.Default.NormalizedInputFolder, "Templates");
                        // The relative path is the part after "<input>\Templates\". Input C:\In
                        // and file C:\In\Templates\Shop\a.xml give Shop\a.xml, placed at <template
                        // folder>\Shop\a.xml.
                        string fileRelativePath = file.Substring(file.IndexOf(TemplateRootPath) + TemplateRootPath.Length + 1);
                        string destPath = Path.Combine(Settings.Default.NormalizedTemplateFolder, fileRelativePath);
                        if (!Directory.Exists(Path.GetDirectoryName(destPath)))
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        // An existing template is set aside as .tmp, after any older .tmp is
                        // deleted, so it can be put back if the move fails.
                        if (File.Exists(destPath))
                        {
                            File.Delete(destPath + ".tmp");
                            File.Move(destPath, destPath + ".tmp");
                        }

                        try
                        {
                            File.Move(file, destPath);
                        }
                        catch (Exception e)
                        {
                            EslController.LogException("Template file could not be replaced. Current template restored. " + e.Message);
                            // On a failed move the set-aside copy is renamed back, so the previous
                            // template stays in use.
                            if (File.Exists(destPath + ".tmp"))
                            {
                                File.Move(destPath + ".tmp", destPath);
                            }
                        }

                        // Try to clean up empty Template directory
                        try
                        {
                            // Walks the subfolders of Input\Templates, deleting each one that
                            // holds no files and stopping at the first that still does.
                            // Directory.Delete is non-recursive, so a folder holding only
                            // subfolders throws and ends the cleanup through the catch below.
                            if (Directory.Exists(TemplateRootPath))
                            {
                                bool formerTemplateDirIsNowEmpty = true;
                                foreach (var templateDir in Directory.GetDirectories(TemplateRootPath))
                                {
                                    if (Directory.GetFiles(templateDir).Length > 0)
                                    {
                                        formerTemplateDirIsNowEmpty = false;
                                        break;
                                    }
                                    Directory.Delete(templateDir);
                                }

                                // Only when every subfolder was empty and the root holds no files
                                // is the root removed, links refreshed and TemplateChangedEvent
                                // raised. This is the only path that returns true, so moving one
                                // file while others remain gives false.
                                if (formerTemplateDirIsNowEmpty && Directory.GetFiles(TemplateRootPath).Length == 0)
                                {
                                    Directory.Delete(TemplateRootPath);
                                    LinkTableHelper.UpdateLinks(true);
                                    OnTemplateChangedEvent();
                                    return true;
                                }
                            }


                        }
                        catch (Exception e)
                        {
                            EslController.LogException(e.Message);
                        }
                    }
                    finally
                    {
                        Resume();
                        EslDatabaseWatcher.Resume(false);
                    }
                    return false;
                }


                // Zip files whose name starts with "backup_" in any case are restored as a backup;
                // other zips go to image generation.
                if (Path.GetExtension(file).ToLower().Equals(".zip") && Path.GetFileNameWithoutExtension(file).StartsWith("backup_", StringComparison.CurrentCultureIgnoreCase))
                {
                    // ImportBackup is called with false, false. A restart it asks for cannot be
                    // performed from here, so it is only logged.
                    ImportExportHelper.ImportBackup(file, false, false, out var restartRequired);
                    EslController.LogUserAction("System", "Processed backup placed in Input watchfolder.");
                    if (restartRequired)
                    {
                        EslController.LogException("Imported backup requires application to restart. As a background service, this could not be done automatically");
                    }
                    // The backup file is moved to Processed so it is not imported again.
                    DatabaseHelper.MoveFileToProcessed(file);

                    return true;
                }
                else if (Path.GetExtension(file).ToLower().Equals(".zip"))
                {
                    return EslImageGenerator.ProcessZipFile(file);
                }
                else if (Path.GetExtension(file).ToLower().Equals(".xml"))
                {
                    return EslImageGenerator.ProcessXmlFile(file);
                }
                else if (Path.GetExtension(file).ToLower().Equals(".sql"))
                {
                    try
                    {
                        EslController.LogUserAction("System", "Importing of SQL-file", null, file);
                        // The SQL file is executed. A failure is logged, but the file is still
                        // moved to Processed and the data reloaded, so a failing script is not run
                        // again.
                        DatabaseHelper.ExecuteQuery(file, null);
                    }
                    catch (Exception e)
                    {
                        EslController.LogException("Parsing of SQL-file failed: " + e.Message);
                    }

                    // Move file to "Processed" folder
                    DatabaseHelper.MoveFileToProcessed(file);
                    // Products and links are reloaded, and both link and database events raised,
                    // after the script whether it succeeded or not.
                    DatabaseHelper.ReloadProductsAndLinks();
                    OnLinkDataChangedEvent();
                    OnDatabaseChangedEvent();

                    return true;
                }
                else if (Path.GetExtension(file).ToLower().Equals(".hex"))
                {
                    // The firmware name is cut from the first supported variant found in the file
                    // name. With a variant "V1" and the file "build_V1_3.hex", IndexOf gives 6 and
                    // "V1_3" is passed on. A name containing no variant is ignored but still
                    // returns true.
                    int index = -1;
                    string firmwareName = Path.GetFileNameWithoutExtension(file);
                    foreach (string variant in EslNetworkController.SupportedVariants)
                    {
                        if ((index = firmwareName.IndexOf(variant)) >= 0)
                            break;
                    }
                    if (index >= 0)
                    {
                        try
                        {
                            EslImageUpdater.AutomaticFirmwareUpdate(firmwareName.Substring(index), file);
                        }
                        catch (Exception e)
                        {
                            EslController.LogException("Invalid firmware file (" + file + ") " + e.Message);
                        }
                    }
                    return true;
                }
                else if (Path.GetExtension(file).ToLower().Equals(".config"))
                {
                    // Config files are imported through ImportBackup with both watchers paused.
                    // The database watcher is resumed with true here, unlike in the template
                    // branches.
                    try
                    {
                        EslDatabaseWatcher.Pause();
                        Pause();
                        ImportExportHelper.ImportBackup(file, false, false, out var _);
                    }
                    finally
                    {
                        Resume();
                        EslDatabaseWatcher.Resume(true);
                    }
                    // Reached only if the import did not throw. Otherwise the outer catch logs the
                    // error, returns false and the file stays.
                    DatabaseHelper.MoveFileToProcessed(file);
                    return true;
                }
            }
            catch (Exception e)
            {
                EslController.LogException(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Processes files already lying in the input folder, directly on the caller's thread
        /// rather than through the queue. Errors are logged and not rethrown.
        /// </summary>
        public static void ProcessInputFolder()
        {
            try
            {
                int DataFilesForProcessing = 0;
                if (Directory.Exists(Settings.Default.NormalizedInputFolder))
                {
                    // A whole Templates subtree is moved into the template folder first, with both
                    // watchers paused, before any top-level file is looked at.
                    string templateRootFolder = Path.Combine(Settings.Default.NormalizedInputFolder, "Templates");
                    if (Directory.Exists(templateRootFolder))
                    {
                        try
                        {
                            Pause();
                            EslDatabaseWatcher.Pause();
                            PathHelper.MoveDirectory(templateRootFolder, Settings.Default.NormalizedTemplateFolder);
                        }
                        finally
                        {
                            Resume();
                            EslDatabaseWatcher.Resume(false);
                        }
                    }

                    // Only top-level files are listed; subfolders other than Templates are not
                    // walked.
                    string[] Files = Directory.GetFiles(Settings.Default.NormalizedInputFolder);
                    if (Files != null && Files.Length > 0)
                    {
                        // Process config-files first (can be an updated config)
                        foreach (string file in Files)
                        {
                            // Config files run first, since an import can change the settings that
                            // the other branches read.
                            if (Path.GetExtension(file).ToLower().Equals(".config"))
                            {
                                if (FileSystemWatcher_ProcessFile(file))
                                    DataFilesForProcessing++;
                            }
                        }
                    }

                    // The folder is listed again because the config pass moved its files out and
                    // may have changed the configured folders.
                    Files = Directory.GetFiles(Settings.Default.NormalizedInputFolder);
                    if (Files != null && Files.Length > 0)
                    {
                        foreach (string file in Files)
                        {
                            if (!Path.GetExtension(file).ToLower().Equals(".config"))
                            {
                                if (FileSystemWatcher_ProcessFile(file)) DataFilesForProcessing++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EslController.LogException(e.Message);
            }
        }

        /// <summary>
        /// Imports ESL links from a CSV and returns the ESL count reported by LinkEsls. It returns
        /// 0 if the file is missing, and -1 on failure or when no output folder is set. Three
        /// columns are ID, Variant, MAC. Four columns are either ID, Variant, MAC, Layer or an
        /// action column plus ID, Variant, MAC. Five columns always start with an action column.
        /// Only the first data row decides the layout.
        /// </summary>
        public static int FileSystemWatcher_ProcessLinkFile(String LinkFile, bool allowErrorBubbling = false)
        {
            if (string.IsNullOrEmpty(Settings.Default.NormalizedOutputFolder)) return -1;

            if (File.Exists(LinkFile))
            {
                EslController.LogUserAction("System", "Processing Link file", null, Path.GetFileName(LinkFile));
                try
                {
                    DataTable ExistingLinks = TableHelper.Links;

                    bool HasUniqueData = false;
                    // Only a file whose base name is exactly "links" (ordinal, case-sensitive)
                    // replaces the whole link table. Other link files add, change or remove
                    // individual links.
                    bool newLinkFileReplacesExistingLinks = String.Equals(Path.GetFileNameWithoutExtension(LinkFile), "links");

                    DataTable NewLinks = DatabaseHelper.LoadCsvDataTableRaw(LinkFile, "NewLinks").Table;

                    // An empty file or a column count outside 3 to 5 throws, and the catch below
                    // handles it as a file that could not be processed.
                    if (NewLinks.Rows.Count == 0 || NewLinks.Columns.Count < 3 || NewLinks.Columns.Count > 5)
                    {
                        throw new Exception("Invalid link file");
                    }
                    else
                    {
                        if (NewLinks.Columns.Count == 3)
                        {
                            if (!new MAC_Address(NewLinks.Rows[0][2].ToString()).IsValid)
                                throw new Exception("Invalid link file; expected columns ID, Variant, MAC but MAC was invalid.");
                        }
                        else if (NewLinks.Columns.Count == 4)
                        {
                            // With four columns, a valid MAC in column 3 means an action column
                            // comes first; otherwise column 2 must hold the MAC, or the file is
                            // rejected.
                            if (new MAC_Address(NewLinks.Rows[0][3].ToString()).IsValid) HasUniqueData = true;
                            else if (!new MAC_Address(NewLinks.Rows[0][2].ToString()).IsValid)
                                throw new Exception("Invalid link file; expected columns ID, Variant, MAC, Layer but MAC was invalid.");
                        }
                        else if (NewLinks.Columns.Count == 5)
                        {
                            HasUniqueData = true;
                        }
                    }

                    if (newLinkFileReplacesExistingLinks)
                    {
                        try
                        {
                            // Before a full replacement the current links are saved through a temp
                            // file into <output>\Log as backup_pre_replacement_-_<timestamp>.csv.
                            // If the backup fails, this is logged and the import continues.
                            String tempPath = Path.Combine(Settings.GetTempPath(), Path.GetRandomFileName());
                            LinkTableHelper.SaveCsvLinks(tempPath, false);
                            var destPath = Path.Combine(Settings.Default.NormalizedOutputFolder, "Log");
                            if (!Directory.Exists(destPath))
                            {
                                Directory.CreateDirectory(destPath);
                            }
                            File.Move(tempPath, Path.Combine(destPath, $"backup_pre_replacement_-_{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
                        }
                        catch (Exception e)
                        {
                            EslController.LogException("Failed to backup existing links before replacement: " + e.Message);
                        }
                    }

                    EslImageGenerator.CreateEslInfo(out _);
                    List<EslLink> Links = new List<EslLink>();
                    // New MACs accepted from this file count towards the demo limit as well
                    int newSmall = 0, newLarge = 0;

                    foreach (DataRow row in NewLinks.Rows)
                    {
                        // Optionally check for a change flag
                        EslLink NewEslLink;
                        char linkAction;
                        if (HasUniqueData)
                        {
                            linkAction = (row.ItemArray[0] != null && !Convert.IsDBNull(row.ItemArray[0]) && !String.IsNullOrEmpty(row.ItemArray[0].ToString()) ? row.ItemArray[0].ToString()[0] : ' ');
                            switch (linkAction)
                            {
                                case 'I':
                                case 'R':
                                case 'D':
                                    break;
                                default:
                                    continue;
                            }
                            NewEslLink = new EslLink(row.ItemArray, 1);
                        }
                        else
                        {
                            // Files without an action column treat every row as an insert, read
                            // from offset 0.
                            NewEslLink = new EslLink(row.ItemArray, 0);
                            linkAction = 'I';
                        }

                        if (NewEslLink.MAC.IsValid &&
                              (linkAction != 'I' && linkAction != 'R'
                              || !String.IsNullOrEmpty(NewEslLink.UniqueId) && !(NewEslLink.eVariant == EslVariant.UNKNOWN)))
                        {
                            DataRow existingRow = LinkTableHelper.FindLinkRow(NewEslLink);
                            // An existing row found in the Detached state is handled as a removal
                            // too.
                            bool actionIsForRemoval = linkAction == 'D' || existingRow != null && existingRow.RowState == DataRowState.Detached;
                            // Removals and changes to already linked MACs skip the license check.
                            // A new MAC is accepted only if the limit is not reached when counted
                            // on top of those already accepted from this file. Width 296 or less
                            // counts as small: after 2 new small labels, a 200-wide row is checked
                            // with 3 small.
                            if (actionIsForRemoval || existingRow != null || !LicenseController.LicenseESLLimitReached(ExistingLinks, newSmall + (NewEslLink.eVariant.Width <= 296 ? 1 : 0), newLarge + (NewEslLink.eVariant.Width > 296 ? 1 : 0)))
                            {
                                if (actionIsForRemoval)
                                {
                                    if (existingRow == null)
                                    {
                                        //not possible to remove devices that are not linked. This is flagged as invalid but allowed without error. 
                                        continue;
                                    }
                                    // A removal is passed to LinkEsls as a link with no UniqueId
                                    // and an UNKNOWN variant.
                                    NewEslLink.UniqueId = null;
                                    NewEslLink.eVariant = new EslVariant(EslVariant.UNKNOWN);
                                }
                                Links.Add(NewEslLink);
                                // Only newly linked MACs raise the running counts used by the
                                // license check.
                                if (!actionIsForRemoval && existingRow == null)
                                {
                                    if (NewEslLink.eVariant.Width <= 296) newSmall++; else newLarge++;
                                }
                            }
                        }
                    }

                    if (newLinkFileReplacesExistingLinks)
                    {
                        // For a full replacement, every current link is checked, taken from the
                        // MAC index and copied with ToList before Links grows. A link with no new
                        // entry for the same MAC, the same Layer when layering is on, and a
                        // UniqueId is appended as an unlink, so a MAC linked before but missing
                        // from links.csv ends up unlinked.
                        foreach (var Link in LinkTableHelper.IndexedLinksByMac.Values.SelectMany(c => c).ToList())
                        {
                            EslLink match = null;
                            if (Links.Count > 0)
                            {
                                // FindLast is used, so when the file lists a MAC more than once,
                                // the last row decides whether the link survives.
                                match = Links.FindLast(obj => obj.MAC.Int64 == Link.MAC.Int64
                                                              && (!Settings.Default.Layering || obj.Layer == Link.Layer)
                                                              && !string.IsNullOrEmpty(obj.UniqueId));
                            }
                            if (match == null)
                            {
                                //no matches found in the NewLinks Table. This MAC has to be removed from the table.
                                Link.UniqueId = null;
                                Link.eVariant = new EslVariant(EslVariant.UNKNOWN);
                                Links.Add(Link);
                            }
                        }
                    }

                    // Inserts, replacements and removals are all applied in one call, whose count
                    // is returned.
                    int AffectedESLs = EslLink.LinkEsls(Links);

                    EslController.LogUserAction("System", AffectedESLs.ToString() + " Links updated");

                    // Moved to Processed only after the links were applied.
                    DatabaseHelper.MoveFileToProcessed(LinkFile);

                    return AffectedESLs;
                }
                catch (Exception exception)
                {
                    // On failure the file is read again with LoadCsvLinks to tell an empty file
                    // from one that cannot be processed. Either way it is moved to Processed and
                    // -1 returned, so it is not picked up again. With allowErrorBubbling an
                    // exception is thrown instead, before the move.
                    try
                    {
                        DataTable ExistingLinks = LinkTableHelper.LoadCsvLinks(LinkFile);
                        if (ExistingLinks.Rows == null || ExistingLinks.Rows.Count == 0)
                        {
                            if (allowErrorBubbling) throw new ArgumentOutOfRangeException("Empty link file, not processed");
                            EslController.LogException("Empty link file " + LinkFile + " not processed!");
                            DatabaseHelper.MoveFileToProcessed(LinkFile);
                            return -1;
                        }
                        else
                        {
                            if (allowErrorBubbling) throw new InvalidOperationException("Link file could not be processed: " + exception.Message, exception);
                            EslController.LogException("Received non-empty link file, but it could not be processed. Exception: " + exception.Message);
                            EslController.LogException("Moved file with name " + Path.GetFileName(LinkFile) + " to 'Processed' folder");
                            DatabaseHelper.MoveFileToProcessed(LinkFile);
                            return -1;
                        }
                    }
                    catch (Exception e)
                    {
                        // Also catches the two exceptions thrown just above for allowErrorBubbling
                        // and rethrows them. Otherwise both messages are logged, -1 is returned
                        // and the file stays in place.
                        if (allowErrorBubbling) throw;
                        EslController.LogException(exception.Message);
                        EslController.LogException(e.Message);
                        return -1;
                    }
                }
            }
            // A path that does not exist is not an error and yields 0.
            return 0;
        }

        /// <summary>
        /// Merges a product CSV into the product table, or, in full-replacement cases, copies it as
        /// dbase.csv and reloads. Returns -1 for a null path or no output folder and otherwise 0,
        /// so success shows in logs, ProductSyncResult and events, not in the return value.
        /// allowBubbling rethrows instead of recording errors; import forces full replacement when
        /// refresh is CSV based.
        /// </summary>
        public static int FileSystemWatcher_ProcessCsvFile(String DbFile, bool allowBubbling = false, bool import = false)
        {
            // Appending a separator and taking GetDirectoryName gives the output folder without a
            // trailing separator. A blank setting gives a null or empty result and -1.
            string csvDir = Path.GetDirectoryName(Settings.Default.NormalizedOutputFolder + Path.DirectorySeparatorChar);

            if (DbFile == null) return -1;

            if (String.IsNullOrEmpty(csvDir)) return -1;

            if (DbFile != null)
            {
                EslController.LogUserAction("System", "Processing CSV-file", Path.GetFileName(DbFile));
            }
            else
            {
                EslController.LogUserAction("System", "Re-processing database");
            }

            #region Process new data and update database
            #region Check file is new data file
            if (DbFile != null)
            {
                string sTmp;

                // Only the first 100 rows are loaded raw here, to detect the delimiter and to
                // compare the structure with the product table.
                DataObject csvObject = DatabaseHelper.LoadCsvDataTableRaw(DbFile, "products", 100, false);

                // Full replacement applies only when refresh is CSV based and either the name
                // contains "dbase", no product table with columns is loaded yet, or import is set.
                // "dbase_new.csv" replaces; "update.csv" is merged.
                bool updatedDatabaseFromCsv = ((Path.GetFileName(DbFile).ToLower().Contains("dbase") ||
                                                   TableHelper.Products == null ||
                                                   TableHelper.Products.Columns.Count == 0) ||
                                               import) && DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased;

                // A merge file whose structure differs from the product table throws straight out
                // of this method, before any file is moved; ProcessFile logs it and the file stays
                // in the input folder.
                if (!updatedDatabaseFromCsv && !csvObject.SameStructureAsProductTable)
                {
                    throw new Exception("CSV file's structure did not match the known product table's structure.");
                }

                // A delimiter other than the configured separator makes the whole file reload, and
                // CreateCSVFile writes the table back over DbFile before processing goes on.
                if (csvObject.CSVInfo.Delimiter != DatabaseSettings.Default.Settings.FieldSeparatorChar)
                {
                    csvObject.Table.Dispose();

                    csvObject = DatabaseHelper.LoadCsvDataTableRaw(DbFile, "products", 0, false);

                    DatabaseHelper.CreateCSVFile(csvObject.Table, DbFile);
                }

                if (updatedDatabaseFromCsv)
                {
                    // direct copy of received file
                    sTmp = Path.Combine(Settings.Default.NormalizedOutputFolder, "dbase.csv");
                    // The current dbase.csv is set aside as .tmp (an older .tmp deleted first) and
                    // replaced by a copy of the received file, whose original then goes to
                    // Processed.
                    if (File.Exists(sTmp))
                    {
                        File.Delete(sTmp + ".tmp");
                        File.Move(sTmp, sTmp + ".tmp");
                    }
                    File.Copy(DbFile, sTmp);
                    DatabaseHelper.MoveFileToProcessed(DbFile);
                    ProductTableHelper.ReloadCsvDbaseFile();
                    LinkTableHelper.ReloadLinks(false, false);
                    // DataConnectionOK reflects whether the reloaded product table has any
                    // columns.
                    ProductTableHelper.DataConnectionOK = (TableHelper.Products?.Columns.Count ?? 0) != 0;
                }
                else if (DbFile != null &&
                         File.Exists(DbFile))
                {
                    #region Load CSV data file
                    try
                    {
                        // The merge load uses the configured separator, primary key and column
                        // name mappings. A null result or a reported LastException moves the file
                        // to Processed and aborts through the outer catch.
                        DataObject tableObject = DatabaseHelper.LoadCsvDataTable(
                            DbFile,
                            "products",
                            DatabaseSettings.Default.Settings.FieldSeparatorChar,
                            DatabaseSettings.Default.Settings.Data.PrimaryKey,
                            DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames,
                            DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);

                        if (tableObject == null || !String.IsNullOrWhiteSpace(tableObject.LastException))
                        {
                            DatabaseHelper.MoveFileToProcessed(DbFile);
                            throw new Exception("Could not load table: " + tableObject?.LastException);
                        }

                        DataTable CsvProductTable = tableObject.Table;
                    #endregion

                        List<EslLink> UpdatedLinks = new List<EslLink>();

                        #region Copy parsed data to database table
                        int affectedProducts = 0;

                        // Everything from reading Products to writing it back runs under
                        // DataTableLockObject, so other code taking that lock never sees a
                        // half-merged table.
                        lock (ProductTableHelper.DataTableLockObject)
                        {
                            DataTable ProductTable = TableHelper.Products;

                            if (CsvProductTable == null)
                            {
                                DatabaseHelper.MoveFileToProcessed(DbFile);
                                throw new Exception("Not a valid CSV-file! File is moved to processed-folder");
                            }

                            // CSV rows are indexed with the product table's column ordinals, so
                            // the column counts must match exactly. A mismatch moves the file to
                            // Processed and aborts.
                            if (CsvProductTable.Columns.Count != ProductTable.Columns.Count)
                            {
                                DatabaseHelper.MoveFileToProcessed(DbFile);
                                throw new Exception("Column count incorrect (" + CsvProductTable.Columns.Count + " not " + ProductTable.Columns.Count + "). File is moved to processed-folder");
                            }
                            else
                            {
                                int changedRows = 0;

                                if (CsvProductTable.Rows.Count > 0)
                                {
                                    bool FileHasUniqueData;

                                    // If the first cell of the first row is I, D or R, column 0 is
                                    // a command column for every row. It is made writable so the
                                    // command can be blanked in new rows.
                                    sTmp = CsvProductTable.Rows[0][0].ToString();
                                    FileHasUniqueData = (sTmp.Equals("I") || sTmp.Equals("D") || sTmp.Equals("R"));
                                    if (FileHasUniqueData)
                                    {
                                        CsvProductTable.Columns[0].ReadOnly = false;
                                    }

                                    Dictionary<String, List<EslLink>> LinksByID = LinkTableHelper.IndexedLinksByID;
                                    Dictionary<UInt64, List<EslLink>> LinksByMAC = LinkTableHelper.IndexedLinksByMac;

                                    EslImageGenerator.CreateEslInfo(out _);
                                    List<int> KeyColumns = new List<int>();
                                    // Updates of existing rows start after the command column when
                                    // there is one.
                                    int firstCommandCol = FileHasUniqueData ? 1 : 0;
                                    int changedImages = 0;

                                    #region get the column nr.'s for the primary keys
                                    // Key column ordinals come from the table's primary key, in
                                    // key order.
                                    int ColumnsCount = ProductTable.PrimaryKey.Count();
                                    if (ColumnsCount > 0)
                                    {
                                        foreach (DataColumn dc in ProductTable.PrimaryKey)
                                        {
                                            KeyColumns.Add(dc.Ordinal);
                                        }
                                    }
                                    else
                                    {
                                        // With no primary key, the configured Id column is the
                                        // only key.
                                        KeyColumns.Add(DatabaseHelper.GetSqlColumnNr(ProductTable, DatabaseSettings.Default.Settings.Data.Columns.Id));
                                    }
                                    #endregion


                                    // get the ID-column nr.
                                    int IdColumnNr = DatabaseHelper.GetSqlColumnNr(ProductTable, DatabaseSettings.Default.Settings.Data.Columns.Id);

                                    if (ProductTable.PrimaryKey.Count() == 0)
                                    {
                                        // The table gets that key so that Rows.Find below can look
                                        // rows up by it.
                                        ProductTable.PrimaryKey = KeyColumns.Select(key => ProductTable.Columns[key]).ToArray();
                                    }

                                    // Bulk-load mode is entered for the loop and ended by
                                    // EndLoadData after it.
                                    ProductTable.BeginLoadData();

                                    foreach (DataRow Row in CsvProductTable.Rows)
                                    {
                                        try
                                        {
                                            //Build primary-key here as it might change
                                            object[] CsvKeys = KeyColumns.Select(i => Row.ItemArray[i]).ToArray();

                                            bool IsInsertOrDelete = CsvKeys.All(k => String.IsNullOrEmpty(k?.ToString()));

                                            if (FileHasUniqueData)
                                            {
                                                sTmp = Row[0].ToString();

                                                if (!(sTmp.Equals("I") || sTmp.Equals("R") || sTmp.Equals("D")))
                                                {
                                                    // invalid command
                                                    continue;
                                                }
                                                if (sTmp.Equals("I") || sTmp.Equals("R"))
                                                {
                                                    if (IsInsertOrDelete)
                                                    {
                                                        // There are no Key columns in data row, so it cannot be uploaded to the database in a proper way..
                                                        continue;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // File did not have a unique data row to indicate the flag for operational command to perform with the row in SQL database
                                                if (IsInsertOrDelete)
                                                {
                                                    // The data from CSV column 1 are not matching with the key columns (primary key in SQL)
                                                    // Therefore this record is not added to the database - it is not possible..
                                                    continue;
                                                }
                                            }

                                            // search the row in the product table refferencing as an ID"
                                            DataRow ProductRow = ProductTable.Rows.Find(CsvKeys);

                                            String ID = Row.ItemArray[IdColumnNr].ToString();
                                            // A deletion needs the command column to hold exactly
                                            // "D". A D for an unknown key does nothing and marks
                                            // no change.
                                            bool Deletion = FileHasUniqueData && Row.ItemArray[0].Equals("D");

                                            Boolean DataChanged = false;

                                            if (ProductRow == null)
                                            {

                                                if (!Deletion)
                                                {
                                                    // A new row copies every column, command column
                                                    // included; column 0 is blanked afterwards.
                                                    ProductRow = ProductTable.NewRow();

                                                    for (int i = 0; i < Row.ItemArray.Length; i++)
                                                    {
                                                        // A value that cannot be assigned is skipped
                                                        // silently, leaving that column at its default.
                                                        try
                                                        {
                                                            if (ProductTable.Columns[i].DataType == typeof(decimal))
                                                            {
                                                                decimal decimalVal;
                                                                // Decimals accept a comma or a dot as decimal mark,
                                                                // because commas are replaced before an invariant
                                                                // parse. "1,99" becomes 1.99, but "1.234,56" turns
                                                                // into "1.234.56", fails to parse and leaves the
                                                                // column unset.
                                                                if (Decimal.TryParse(Row[i].ToString().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimalVal))
                                                                {
                                                                    ProductRow[i] = decimalVal;
                                                                }
                                                            }
                                                            else if (Row[i] != null && Row[i].ToString().ToLower().Equals("null"))
                                                            {
                                                                // ignore 
                                                            }
                                                            else
                                                            {
                                                                // Text longer than the column's MaxLength is cut to
                                                                // it: MaxLength 10 turns "ABCDEFGHIJKL" into
                                                                // "ABCDEFGHIJ". The literal text null, in any case,
                                                                // was skipped above and leaves the column at its
                                                                // default.
                                                                if (Row[i] != null && ProductTable.Columns[i].MaxLength > 0 && Row[i].ToString().Length > ProductTable.Columns[i].MaxLength)
                                                                {
                                                                    ProductRow[i] = Row[i].ToString().Substring(0, ProductTable.Columns[i].MaxLength);
                                                                }
                                                                else
                                                                {
                                                                    ProductRow[i] = Row[i];
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                    if (FileHasUniqueData)
                                                    {
                                                        // The command letter copied into column 0 is blanked
                                                        // so it is not kept as product data.
                                                        ProductRow[0] = "";
                                                    }

                                                    // Only add rows that reference linked eslid when caching is disabled..
                                                    if (DatabaseSettings.Default.Settings.Data.CachingEnabled || LinksByID.ContainsKey(ID) || CsvKeys.Any(k => LinksByID.ContainsKey(k.ToString())))
                                                    {
                                                        // Without caching, only products whose ID or any key
                                                        // is linked to an ESL are kept in memory.
                                                        // DataChanged is still set below, so an unlinked new
                                                        // row counts as changed even when it is not added.
                                                        ProductTable.Rows.Add(ProductRow);
                                                    }

                                                    DataChanged = true;
                                                }
                                            }
                                            else if (Deletion)
                                            {
                                                DataChanged = true;
                                                // With CSV-based refresh the row is only removed in
                                                // memory and saved with the table later; otherwise
                                                // the deletion is first sent to the database through
                                                // UpdateData.
                                                if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                                                {
                                                    ProductTable.Rows.Remove(ProductRow);
                                                }
                                                else
                                                {
                                                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Data, ProductRow, DataRowState.Deleted);
                                                    ProductTable.Rows.Remove(ProductRow);
                                                    ProductRow.Delete();
                                                }
                                            }
                                            else
                                            {
                                                // Update values in existing rows
                                                for (int i = firstCommandCol; i < Row.ItemArray.Length; i++)
                                                {
                                                    // Updates skip the command column, key columns and
                                                    // the ID column, and set a value only when it
                                                    // differs, so DataChanged reports real changes; a
                                                    // price of 1.99 sent again leaves the row unchanged.
                                                    if (!KeyColumns.Contains(i) && i != IdColumnNr)
                                                    {
                                                        try
                                                        {
                                                            if (ProductTable.Columns[i].DataType == typeof(decimal))
                                                            {
                                                                decimal decimalVal;
                                                                if (Decimal.TryParse(Row[i].ToString().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimalVal))
                                                                {
                                                                    // A stored DBNull always counts as changed once a
                                                                    // number parses.
                                                                    if (Convert.IsDBNull(ProductRow[i]) || decimalVal != (decimal)ProductRow[i])
                                                                    {
                                                                        ProductRow[i] = decimalVal;
                                                                        DataChanged = true;
                                                                    }
                                                                }
                                                            }
                                                            else if (Row[i] != null && Row[i].ToString().ToLower().Equals("null"))
                                                            {
                                                                // ignore 

                                                            }
                                                            else
                                                            {
                                                                if (Row[i] != null && ProductTable.Columns[i].MaxLength > 0 && Row[i].ToString().Length > ProductTable.Columns[i].MaxLength)
                                                                {
                                                                    string trimmedVal = Row[i].ToString().Substring(0, ProductTable.Columns[i].MaxLength);
                                                                    // The truncated text is what is compared, so an
                                                                    // over-long value that matches the stored prefix is
                                                                    // no change.
                                                                    if (!ProductRow[i].Equals(trimmedVal))
                                                                    {
                                                                        ProductRow[i] = trimmedVal;
                                                                        DataChanged = true;
                                                                    }
                                                                }
                                                                else if (!ProductRow[i].Equals(Row[i]))
                                                                {
                                                                    ProductRow[i] = Row[i];
                                                                    DataChanged = true;
                                                                }
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            #region Update linked images, if data row has changed
                                            // Each changed row counts once, however many of its
                                            // columns changed.
                                            if (DataChanged)
                                            {
                                                List<EslLink> KeyLinks = null;
                                                ++changedRows;
                                                #region Check if there's linked data for this row

                                                // if id was found from links, add into collection
                                                if (!LinksByID.TryGetValue(ID, out KeyLinks))
                                                {
                                                    // If the ID has no links, the other key values are
                                                    // tried in order, stopping at the first that has
                                                    // links.
                                                    foreach (var CsvKey in CsvKeys)
                                                    {
                                                        string CsvKeyString = CsvKey.ToString();
                                                        if (CsvKeyString == ID) continue;
                                                        if (LinksByID.TryGetValue(CsvKeyString, out KeyLinks))
                                                            break;
                                                    }
                                                }

                                                if (KeyLinks != null)
                                                {
                                                    // Links of all changed rows are gathered here and
                                                    // refreshed together after the product lock is
                                                    // released.
                                                    UpdatedLinks = UpdatedLinks.Concat(KeyLinks).ToList();
                                                }
                                                #endregion
                                            }
                                            #endregion

                                        }
                                        catch (Exception e)
                                        {
                                            // A failing row is recorded and logged and the loop
                                            // goes on with the next row, unless allowBubbling
                                            // rethrows.
                                            if (allowBubbling) throw;
                                            ProductSyncResult.RecordError("Processing product row failed: " + e.Message);
                                            EslController.LogException("Processing product row failed: " + e.Message);
                                        }
                                    }
                                    ProductTable.EndLoadData();
                                    EslController.LogUserAction("System", String.Format("{0} Rows changed / {1} Images updated", changedRows, changedImages));

                                    // only update if we have changes
                                    if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                                    {
                                        try
                                        {
                                            // Saved to the output folder and the shadow table only
                                            // when at least one row changed.
                                            if (changedRows > 0)
                                            {
                                                ProductTableHelper.SaveData(Settings.Default.NormalizedOutputFolder, ProductTable);
                                                ProductTableHelper.UpdateShadowTable(ProductTable);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (allowBubbling) throw;
                                            ProductSyncResult.RecordError(e.Message);
                                            EslController.LogException(e.Message);
                                        }
                                    }
                                    else
                                    {
                                        // For database-based refresh the whole table is passed to
                                        // UpdateData.
                                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Data, ProductTable);
                                    }
                                    affectedProducts = changedRows;
                                }
                                else
                                {
                                    // An empty CSV returns 0 here, before links are updated; the
                                    // file is neither moved nor deleted.
                                    return 0;
                                }
                            }
                        }
                        #endregion
                        #region Update Linked Screens
                        try
                        {
                            // Only ESLs linked to changed rows are refreshed.
                            LinkTableHelper.UpdateLinks(UpdatedLinks, true);

                            // Move file to "Processed" folder, if it has updated products
                            if (affectedProducts > 0)
                            {
                                // Files that changed products are kept in Processed.
                                DatabaseHelper.MoveFileToProcessed(DbFile);
                            }
                            else
                            {
                                try
                                {
                                    // A file that changed nothing is deleted rather than archived.
                                    File.Delete(DbFile);
                                }
                                catch (Exception e)
                                {
                                    if (allowBubbling) throw;
                                    ProductSyncResult.RecordError("CSV Processing, delete file failed: " + e.Message);
                                    EslController.LogException("CSV Processing, delete file failed: " + e.Message);
                                }
                            }

                            // Raised after link refresh and file handling, whether or not any
                            // product changed.
                            OnDatabaseChangedEvent();

                            return 0;
                        }
                        catch (Exception e)
                        {
                            if (allowBubbling) throw;
                            ProductSyncResult.RecordError(e.Message);
                            EslController.LogException(e.Message);
                        }
                        #endregion

                    }
                    catch (Exception e)
                    {
                        // With allowBubbling the error is rethrown as an ArgumentException
                        // carrying only the message. Otherwise it is recorded and logged, and
                        // control falls through to image generation.
                        if (allowBubbling) throw new ArgumentException("ProcessCsvFile failed: " + e.Message);
                        ProductSyncResult.RecordError($"ProcessCsvFile: {DbFile} failed ({e.Message})");
                        EslController.LogException($"ProcessCsvFile: {DbFile} failed ({e.Message})");
                    }
                }
            }
            #endregion
            #endregion

            // Reached after the full-replacement path and after failures in the merge path; a
            // successful merge returns earlier.
            EslImageGenerator.GenerateImages();
            return 0;
        }

        /// <summary>
        /// Each raise passes a new EventArgs; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        static void OnDatabaseChangedEvent()
        {
            DatabaseChangedEvent?.Invoke(new EventArgs());
        }

        static void OnLinkDataChangedEvent()
        {
            LinkDataChangedEvent?.Invoke(new EventArgs());
        }

        static void OnTemplateChangedEvent()
        {
            TemplateChangedEvent?.Invoke(new EventArgs());
        }
    }
}
