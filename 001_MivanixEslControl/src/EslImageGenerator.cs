/*
 * Renders label images from product rows and templates, stores them per page and reports the
 * outcome through static events as UpdateFlags. The public GenerateImage finds or creates the info
 * record for the first link's MAC, then for each page runs the private overload once per link. A
 * single bitmap and EslImage are passed by ref through all links of a page, so each link draws
 * onto the same page image. Only the last link's call saves and compares the page through
 * ImageTableHelper. The rest of the class handles preview rendering, package import, file and
 * bitmap comparison, and GCD helpers.
 */
using System;
using SkiaSharp;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Mivanix.EslControl.ImageProcessing;
using Mivanix.EslControl.Properties;
using Path = System.IO.Path;

namespace Mivanix.EslControl {
    public class EslImageGenerator {
        /// <summary>
        /// Chunk size for FilesAreEqual: eight bytes per read, compared as one Int64.
        /// </summary>
        const int BYTES_TO_READ = sizeof(Int64);

        public EslImageGenerator() {
        }

        /// <summary>
        /// Raised at most once per public GenerateImage call, after all pages are done, and only
        /// when the combined flags differ from NO_CHANGE.
        /// </summary>
        public static event ProductEventDelegate ProductChangedEvent;
        public static event ProductEventDelegate ProductDeletedEvent;

        /// <summary>
        /// Deleted events always carry NO_CHANGE as their flags.
        /// </summary>
        public static void OnProductDeletedEvent(EslImageInfo EslInfo) {
            ProductDeletedEvent?.Invoke(EslInfo, UpdateFlags.NO_CHANGE);
        }

        public static void OnProductChangedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags) {
            ProductChangedEvent?.Invoke(EslInfo, UpdateFlags);
        }

        /// <summary>
        /// Creates the output folder if it is missing; a failure there is logged and the method
        /// goes on to refresh the links.
        /// </summary>
        public static int GenerateImages() {
            EslController.LogMessage("Generating images...");

            #region Initialization

            if (!Directory.Exists(Settings.Default.NormalizedOutputFolder)) {
                try {
                    Directory.CreateDirectory(Settings.Default.NormalizedOutputFolder);
                }
                catch (Exception e) {
                    EslController.LogException("Problem creating the Output folder (" + Settings.Default.NormalizedOutputFolder + "). Error: " + e.Message);
                }
            }
            int iCount = 0;

            #endregion

            LinkTableHelper.UpdateLinks(true);

            return iCount;
        }

        /// <summary>
        /// Same as the overload below, but drops the resulting info record.
        /// </summary>
        public static UpdateFlags GenerateImage(List<EslTemplate> DefaultTemplate, EslImageInfo EslInfo_In, List<EslLink> links) {
            EslImageInfo EslInfo_Out;
            return GenerateImage(DefaultTemplate, EslInfo_In, links, out EslInfo_Out);
        }

        /// <summary>
        /// Returns NO_CHANGE with a fresh EslImageInfo when there are no links or the first MAC is
        /// invalid. Exceptions are logged and the flags gathered so far are returned.
        /// </summary>
        public static UpdateFlags GenerateImage(List<EslTemplate> DefaultTemplate, EslImageInfo EslInfo_In, List<EslLink> links, out EslImageInfo EslInfo_Out) {
            UpdateFlags ret = UpdateFlags.NO_CHANGE;
            EslInfo_Out = null;

            try {
                // The value is discarded; only evaluating the getter matters here.
                _ = ProductTableHelper.IndexedIDs;

                if (links.Count == 0) {
                    EslController.LogException("Error generating image: No link provided");
                    EslInfo_Out = new EslImageInfo();
                    return ret;
                }

                // Every link is assumed to target this MAC, because the info record is keyed by
                // the first link's address.
                var TempMac = links[0].MAC;

                if (!TempMac.IsValid) {
                    EslController.LogException("Invalid MAC address: " + TempMac);
                    EslInfo_Out = new EslImageInfo();
                    return ret;
                }

                // A record already in the updater's list is reused; when that list is empty, a new
                // record is filled from stored label status.
                if (EslImageUpdater.EslList.Count > 0) {
                    if ((EslInfo_Out = EslImageUpdater.EslList.GetItem(TempMac)) == null)
                        EslInfo_Out = new EslImageInfo(TempMac);
                } else {
                    EslInfo_Out = new EslImageInfo(TempMac);

                    LabelStatusHelper.ReadLabelStatus(ref EslInfo_Out, TempMac);
                }

                // Start clean.
                EslInfo_Out.Changed = false;

                // Holds one flag set per page; the loop below runs for the variant's page count,
                // or one page when there is no variant.
                List<UpdateFlags> ImageStatus = new List<UpdateFlags>();

                // Create pages.
                for (int page = 0; page < (EslInfo_Out.Variant?.NrOfPages ?? 1); page++) {
                    // A fresh image and a null bitmap for each page, shared by ref across all
                    // links of that page.
                    var eslImage = new EslImage();
                    SKBitmap Bitmap = null;
                    ImageStatus.Add(UpdateFlags.NO_CHANGE);
                    for (int i = 0; i < links.Count; i++) {
                        EslLink link = links[i];
                        if (link.MAC.IsValid)
                        {
                            DataRow row = ProductTableHelper.GetRealRow(link.UniqueId);
                            // CompareNSave is true only for the last link, so the page is compared
                            // and saved once, after every link has drawn.
                            ImageStatus[page] |= GenerateImage(ref Bitmap, ref eslImage, DefaultTemplate, row, link, EslInfo_In, ref EslInfo_Out, i == links.Count - 1, page);
                        }
                    }

                    if ((ImageStatus[page] & UpdateFlags.CHANGED) != 0) {
                        ret &= ~UpdateFlags.NO_CHANGE_ON_ESL; // Never send message when an image is created, even if it's the same as the last message
                    }

                    // Page flags accumulate into the overall result.
                    ret |= ImageStatus[page];

                    // Releases the page image before the next page starts.
                    eslImage.UnloadImage();
                }

                if (ret != UpdateFlags.NO_CHANGE) {
                    // If page 0 had no UNCHANGED flag but the result carries CHANGED or
                    // NO_CHANGE_ON_ESL, UNCHANGED from a later page is cleared. For example, page
                    // 0 CHANGED and page 1 UNCHANGED gives CHANGED only.
                    if (((ImageStatus[0] & UpdateFlags.UNCHANGED) == 0) && ((ret & (UpdateFlags.CHANGED | UpdateFlags.NO_CHANGE_ON_ESL)) != 0))
                        ret &= ~UpdateFlags.UNCHANGED;

                    OnProductChangedEvent(EslInfo_Out, ret);
                }
            } catch (Exception Exc) {
                EslController.LogMessage("Generate Image: " + Exc.Message);
            }
            return ret;
        }

        /// <summary>
        /// Draws one link's templates onto the shared page bitmap. The guard returns below happen
        /// before the try block, so no save runs for them even when CompareNSave is set.
        /// </summary>
        private static UpdateFlags GenerateImage(ref SKBitmap Bitmap, ref EslImage eslImage, List<EslTemplate> DefaultTemplate, DataRow row, EslLink link, EslImageInfo EslInfo_In, ref EslImageInfo EslInfo_Out, bool CompareNSave = true, int page = 0) {
            UpdateFlags ret = UpdateFlags.NO_CHANGE;
            bool PageUpdated = false;
            bool Error = false;

            if (EslInfo_In == null) {
                EslController.LogException("Missing info-template");
                return ret;
            }

            if ((link == null) || (EslInfo_In.Content == null) || (EslInfo_In.Note == null)) {
                EslController.LogException("No link or no product information");
                return ret;
            }

            if (!link.MAC.IsValid) {
                EslController.LogException("MAC-address not set");
                return ret;
            }

            if ((link.UniqueId == null) || (link.eVariant == EslVariant.UNKNOWN)) {
                EslController.LogException(link.MAC, "ID and/or variant not set");
                return ret;
            }

            try {
                List<EslTemplate> Templates = null;
                // items is null when the product row could not be resolved.
                object[] items = EslImageInfo.GetItemArray(row);

                // Reported only on page 0, so a multi-page label logs it once; configured unlinked
                // IDs are expected to have no row.
                if (items == null && !EslImageInfo.IsConfiguredUnlinkedId(link.UniqueId) && page == 0) {
                    if (link.MAC.IsValid)
                        EslController.LogMessage(link.MAC, "Product \"" + link.UniqueId + "\" Not Found in database!");
                    else
                        EslController.LogMessage("Product \"" + link.UniqueId + "\" Not Found in database!");
                }

                // A stored "bmp" format is switched to "png" and saved before the file name below
                // is built.
                if (Settings.Default.DefaultImageFormat.Equals("bmp", StringComparison.InvariantCultureIgnoreCase)) {
                    Settings.Default.DefaultImageFormat = "png";
                    SettingsManager.Save();
                }

                #region Product image

                // Product image file name is the MAC plus the format extension.
                string ItemImageFName = $"{link.MAC}.{Settings.Default.DefaultImageFormat}";
                EslInfo_Out.FillEslInfo(EslInfo_In, items, link, ItemImageFName);

                #endregion

                List<EslTemplate> Templates2Use;
                EslTemplate BackgroundTemplate;

                // A filtering failure is logged and flagged, and processing continues with
                // Templates still null.
                try {
                    Templates = EslImgLayout.FilterTemplates(DefaultTemplate, Settings.Default.NormalizedTemplateFolder, items, link, page);
                } catch (Exception Exc) {
                    EslController.LogException(link.MAC, Exc.Message);
                    Error = true;
                }

                // Clears the templates when the product is unknown and only a bare template
                // without file or condition came back.
                if (ShouldRejectUnknownProductTemplate(items, Templates, link)) {
                    Templates = null;
                    Error = true;
                    EslController.LogException(link.MAC, "No Template found for unknown product: \"" + link.UniqueId + "\"!");
                }

                Templates2Use = null;
                if (Templates != null) {
                    Templates2Use = EslImgLayout.ActiveTemplates(link, Templates);
                    if (Templates2Use == null) {
                        if (page == 0)
                            EslController.LogException(link.MAC, $"No Template found for product: \"{link.UniqueId}\" ({link.Variant})");
                        Error = true; // Template was found, but did not apply. If previously empty image on display, it should stay.
                    }
                }

                if (Templates2Use == null)
                    Templates2Use = new List<EslTemplate> {null}; // So that empty message can be displayed.

                // The background is found by name, ignoring case.
                BackgroundTemplate = Templates2Use.Find(template => {
                    return template?.Name?.Equals("background", StringComparison.OrdinalIgnoreCase) == true;
                });

                // Page index is stored as a byte.
                eslImage.Page = (byte)page;
                foreach (EslTemplate Template2Use in Templates2Use) {
                    // With more than one active template, the background is skipped in the loop
                    // and drawn once, before the first other template, while Bitmap is still null.
                    // The null placeholder list draws nothing and leaves Bitmap null.
                    if ((Templates2Use.Count <= 1) || (BackgroundTemplate == null) || (Template2Use != BackgroundTemplate)) {
                        if (Templates != null && Template2Use != null) {
                            if (BackgroundTemplate != null && Bitmap == null) {
                                EslImgLayout.CreateBitmap(ref Bitmap, ref eslImage, BackgroundTemplate, items, false, 0, link, true, ref EslInfo_Out);
                            }

                            EslImgLayout.CreateBitmap(ref Bitmap, ref eslImage, Template2Use, items, false, 0, link, true, ref EslInfo_Out);
                        }
                    }
                }
            }
            catch (Exception Exc) {
                // Any partial bitmap is dropped so the save below does not store it.
                if (Bitmap != null) {
                    Bitmap.Dispose();
                    Bitmap = null;
                }

                EslController.LogException(link.MAC, $"Error: Could not generate image for product: \"{link.UniqueId}\"({Exc.Message})");
                Error = true;
            }
            finally {
                // Runs after errors too, but only for the last link; InfoChanged is read before
                // the table update can alter the record.
                if (CompareNSave) {
                    #region Save Image to Database
                    bool InfoChanged = EslInfo_Out.Changed;
                    bool ImgChanged = false;

                    eslImage.Bitmap = Bitmap;

                    if (Bitmap != null) {
                        // With a bitmap, ImgChanged reports whether the stored image matched;
                        // without one, only the record is updated.
                        PageUpdated = ImageTableHelper.UpdateImageInTable(link.MAC, ref EslInfo_Out, ref eslImage, out ImgChanged);
                    } else {
                        if (!Error) // If there already is an error, don't spam even more error messages to the log
                            EslController.LogException(link.MAC, "Error: Could not generate image for product: \"" + link.UniqueId + "\"");

                        PageUpdated = ImageTableHelper.UpdateImageInTable(link.MAC, ref EslInfo_Out, ref eslImage);
                    }
                    #endregion

                    // Indicate that label needs updating when there is an error (perhaps a new product with missing image and previous image visible to end-user), or when the status has changed and it isn't a configured-unlinked product with image being the same as the last image (not only the info)
                    if (ShouldQueueGeneratedImage(link.UniqueId, InfoChanged, PageUpdated, (Bitmap != null) && eslImage.IsError, ImgChanged)) {
                        if (!PageUpdated || CompareNSave) {
                            if (!Error)
                                EslController.LogMessage($"Image for {link.MAC} Updated (Page {page})!");
                            // CHANGED when an image was produced, UNCHANGED when none was.
                            ret = Bitmap != null ? UpdateFlags.CHANGED : UpdateFlags.UNCHANGED; // Indicate change
                        }
                    } else {
                        // Otherwise the image's own status is used without NO_CHANGE_ON_ESL; if
                        // nothing else remains, NO_CHANGE_ON_ESL is reported.
                        UpdateFlags Status = (eslImage.Status & ~UpdateFlags.NO_CHANGE_ON_ESL);

                        if (Bitmap == null)
                            ret = UpdateFlags.UNCHANGED;
                        else
                            ret = (Status == UpdateFlags.NO_CHANGE) ? UpdateFlags.NO_CHANGE_ON_ESL : Status;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// The caller passes PageUpdated as imageChanged and ImgChanged as matchesCompletedImage.
        /// This returns true on a page update or an error image. It also returns true on an info
        /// change, unless the ID is configured unlinked and the image matches. Example: infoChanged
        /// true, unlinked ID, match true gives false.
        /// </summary>
        internal static bool ShouldQueueGeneratedImage(string id, bool infoChanged, bool imageChanged, bool imageHasError, bool matchesCompletedImage) {
            return imageChanged || imageHasError || (infoChanged && (!matchesCompletedImage || !EslImageInfo.IsConfiguredUnlinkedId(id)));
        }

        /// <summary>
        /// Unlike GenerateImage, this throws instead of logging and does not save. When Templates
        /// is null, it parses the default template file for page 0. Every error is rethrown with a
        /// "Generate Image: " prefix.
        /// </summary>
        public static void GeneratePreviewImage(ref SKBitmap Bitmap, List<EslTemplate> Templates, object[] Items, EslLink link) {
            string Fname = Path.Combine(Settings.Default.NormalizedTemplateFolder, Settings.Default.DefaultTemplateFile);

            if (link == null)
                throw new Exception("link not set");

            try {
                List<EslTemplate> Templates2Use;

                if (Templates == null) {
                    try {
                        Templates = EslImgLayout.ParseTemplateFile(Fname, Items, link, 0);
                    } catch (Exception Exc) {
                        throw new Exception("Error loading template: " + Exc.Message);
                    }

                    if (ShouldRejectUnknownProductTemplate(Items, Templates, link))
                        throw new Exception("No Template found for unknown product: \"" + link.UniqueId + "\"!");
                }

                Templates2Use = EslImgLayout.ActiveTemplates(link, Templates);

                if (Templates2Use == null)
                    throw new Exception($"No Template found for product: \"{link.UniqueId}\" ({link.Variant})");

                var BackgroundTemplate = Templates2Use.Find(template => {
                    return template?.Name?.Equals("background", StringComparison.OrdinalIgnoreCase) == true;
                });

                foreach (EslTemplate Template2Use in Templates2Use) {
                    if ((Templates2Use.Count <= 1) || (BackgroundTemplate == null) || (Template2Use != BackgroundTemplate)) {
                        if (Template2Use != null) {
                            if (BackgroundTemplate != null && Bitmap == null) {
                                EslImgLayout.CreateBitmap(ref Bitmap, BackgroundTemplate, Items, false, 0, link, true);
                            }

                            EslImgLayout.CreateBitmap(ref Bitmap, Template2Use, Items, false, 0, link, true);
                        }
                    }
                }

                // The not-found notice comes after drawing and only for a valid MAC.
                if (Items == null && !EslImageInfo.IsConfiguredUnlinkedId(link.UniqueId) && link.MAC.IsValid) {
                    EslController.LogMessage(link.MAC, "Product \"" + link.UniqueId + "\" Not Found in database!");
                }
            } catch (Exception Exc) {
                throw new Exception("Generate Image: " + Exc.Message);
            }
        }

        /// <summary>
        /// True only when there is no product row, the ID is not configured unlinked, and the first
        /// template has neither a file name nor a condition. A null or empty template list gives
        /// false.
        /// </summary>
        internal static bool ShouldRejectUnknownProductTemplate(object[] items, List<EslTemplate> templates, EslLink link) {
            return items == null && !EslImageInfo.IsConfiguredUnlinkedId(link?.UniqueId)
                && templates?.Count > 0 && templates[0].FileName == null && templates[0].Condition == null;
        }

        /// <summary>
        /// Folds from the last element backwards. For [12, 18, 8], Gcd(8, 18) = 2, then Gcd(2, 12)
        /// = 2. At least two values are required; the last two are checked for negatives by the
        /// pair overload.
        /// </summary>
        public static int Gcd(int[] x) {
            if (x.Length < 2) {
                throw new ArgumentException("Do not use this method if there are less than two numbers.");
            }

            int oGcd = Gcd(x[x.Length - 1], x[x.Length - 2]);

            for (int i = x.Length - 3; i >= 0; i--) {
                if (x[i] < 0) {
                    throw new ArgumentException("Cannot compute the least common multiple of several numbers where one, at least, is negative.");
                }
                oGcd = Gcd(oGcd, x[i]);
            }

            return oGcd;
        }

        /// <summary>
        /// Orders the pair so a ≥ b. If the smaller value is 0 the result is 0; for example, Gcd(5,
        /// 0) returns 0.
        /// </summary>
        public static int Gcd(int x1, int x2) {
            if (x1 < 0 || x2 < 0) {
                throw new ArgumentException("Cannot compute the GCD if one integer is negative.");
            }
            int a, b;
            if (x1 > x2) {
                a = x1;
                b = x2;
            } else {
                a = x2;
                b = x1;
            }
            if (b == 0) {
                return 0;
            }
            int rem = -1;
            // Euclide algorithm
            while (b != 0) {
                // For 18 and 8: rem 2 gives (8, 2), then rem 0 gives (2, 0), and 2 is returned.
                rem = a % b;
                a = b;
                b = rem;
            }
            return a;
        }

        /// <summary>
        /// Content uses the %UMAC% placeholder with the image format. Note is "%n%", where n is the
        /// description column's ordinal, or -1 when the table or column is unavailable.
        /// </summary>
        public static void CreateEslInfo(out EslImageInfo EslInfo_In) {
            EslInfo_In = new EslImageInfo() { Content = String.Format("%UMAC%.{0}", Settings.Default.DefaultImageFormat), Note = String.Format("%{0}%", TableHelper.Products?.Columns?[DatabaseSettings.Default.Settings.Data.Columns.Description]?.Ordinal ?? -1) };
        }

        /// <summary>
        /// The file is moved to processed only on success; on failure it stays put and false is
        /// returned.
        /// </summary>
        public static bool ProcessZipFile(string file) {
            try {
                using (Stream stream = File.OpenRead(file)) {
                    if (!EslImagePackageProcessor.ProcessZip(stream, out string error, out MAC_Address mac)) {
                        EslController.LogFatalException(error, "Error", mac);
                        return false;
                    }
                }

                DatabaseHelper.MoveFileToProcessed(file);

                return true;
            }
            catch (Exception e) {
                EslController.LogFatalException(e.Message, "Error", null);
            }

            return false;
        }

        /// <summary>
        /// Processes only this file within its folder, then moves every file the processor lists.
        /// </summary>
        public static bool ProcessXmlFile(string file) {
            try {
                var folder = Path.GetDirectoryName(file);
                var specificFile = Path.GetFileName(file);

                if (!EslImagePackageProcessor.ProcessFolder(folder, specificFile, out List<string> filesToMove, out string error)) {
                    EslController.LogFatalException(error, "Error", null);
                    return false;
                }

                foreach (var f in filesToMove) {
                    DatabaseHelper.MoveFileToProcessed(f);
                }

                return true;
            }
            catch (Exception e) {
                EslController.LogFatalException(e.Message, "Error", null);
            }

            return false;
        }

        /// <summary>
        /// Decodes the file fully into memory and compares raw pixel bytes, so differently encoded
        /// files with identical pixels match. Any exception is logged and gives false.
        /// </summary>
        public static bool BitmapsAreEqual(SKBitmap b1, string fname_bmp2) {
            SKBitmap b2 = null;
            try {
                using var b2ms = new MemoryStream();

                using (var b2fs = File.OpenRead(fname_bmp2))
                {
                    b2fs.CopyTo(b2ms);
                }

                b2ms.Seek(0, SeekOrigin.Begin);

                using SKData b2data = SKData.Create(b2ms);
                using SKCodec b2codec = SKCodec.Create(b2data);

                b2 = SKBitmap.Decode(b2codec);

                // Exactly one missing bitmap means they differ.
                if (b1 == null ^ b2 == null)
                    return false;
                if (b1.ByteCount != b2.ByteCount)
                    return false;

                return b1.Bytes.SequenceEqual(b2.Bytes);
            }
            catch (Exception e) {
                EslController.LogException(e.Message);
                return false;
            } finally {
                b2?.Dispose();
            }
        }

        /// <summary>
        /// Checks existence, then length, then compares eight-byte chunks. A 20-byte file takes
        /// ceil(2.5) = 3 reads of 8, 8 and 4 bytes. On a short last read, both buffers keep the
        /// earlier equal bytes in their tails. Empty files of equal length compare equal with no
        /// reads.
        /// </summary>
        public static bool FilesAreEqual(string fname1, string fname2) {
            if (!File.Exists(fname1) || !File.Exists(fname2))
                return false;

            var f1 = new FileInfo(fname1);
            var f2 = new FileInfo(fname2);

            if (f1.Length != f2.Length)
                return false;

            int TimesToRead = (int)Math.Ceiling((double)f1.Length / BYTES_TO_READ);

            using (FileStream file1 = f1.OpenRead())
            using (FileStream file2 = f2.OpenRead()) {
                byte[] one = new byte[BYTES_TO_READ];
                byte[] two = new byte[BYTES_TO_READ];

                for (int i = 0; i < TimesToRead; i++) {
                    int count = (int)Math.Min(BYTES_TO_READ, f1.Length - (long)i * BYTES_TO_READ);
                    // ReadExactly throws if a file ends before count bytes are read.
                    file1.ReadExactly(one, 0, count);
                    file2.ReadExactly(two, 0, count);

                    if (BitConverter.ToInt64(one, 0) != BitConverter.ToInt64(two, 0))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Raises a deleted event for each record removed by the table cleanup.
        /// </summary>
        public static void CleanupArticleFiles() {
            foreach (var Info in ImageTableHelper.CleanupImageTable()) {
                OnProductDeletedEvent(Info);
            }
        }
    }
}
