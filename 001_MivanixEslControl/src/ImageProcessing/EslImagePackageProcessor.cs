/*
 * Loads an XML description of an ESL tag's images together with the image files, from either a
 * folder or a ZIP, and commits the images to the image table. Both entry points parse the XML into
 * an EslImageInfo. When EslImageUpdater.EslList already knows the MAC, the parsed data is merged
 * into that entry. Rows are then collected through FetchStagedImageRowsForImageInfo, and StageRows
 * is called once. Image access goes through IImageSource, so folders and ZIPs share the same
 * decoding and size checks. StageRows holds ImageTableHelper.ImageTableLockObject while it updates
 * or deletes rows and raises product events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SkiaSharp;
using Mivanix.EslControl.ImageProcessing;
using Mivanix.EslControl.ImageProcessing.ImageSource;

namespace Mivanix.EslControl.ImageProcessing
{
    public static class EslImagePackageProcessor
    {
        /* ------------------------------------------------------------------ */
        /*  DIRECTORY ENTRY-POINT                                             */
        /* ------------------------------------------------------------------ */
        public static bool ProcessFolder(
            string folderPath,
            string xmlFilename,
            out List<string> processedFiles,
            out string error)
        {
            error = "";
            processedFiles = new List<string>();

            string xmlPath = Path.Combine(folderPath, xmlFilename);
            if (!File.Exists(xmlPath)) {
                error = "XML file not found: " + xmlPath;
                return false;
            }

            // The XML path is added to the list before any image loads, and it stays there even
            // when the method returns false.
            processedFiles.Add(xmlPath);

            var src = new FolderImageSource(folderPath);

            const int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Each attempt starts from the XML as read, since a failed attempt clears the
                // entry's images and Id.
                EslImageInfo? parsedInfo;
                using (var xmlStream = File.OpenRead(xmlPath)) {
                    if (!TryParseXmlStream(xmlStream, out parsedInfo, out error))
                        return false;
                }

                EslImageInfo targetInfo;
                // A known MAC is updated in place, so every later step, including the cleanup on
                // failure, acts on the shared object in EslList rather than on the fresh parse.
                if (EslImageUpdater.EslList.ContainsKey(parsedInfo.MAC)) {
                    targetInfo = EslImageUpdater.EslList.GetItem(parsedInfo.MAC);
                    targetInfo.Merge(parsedInfo);
                }
                else targetInfo = parsedInfo;

                List<StagedRow> stg = new List<StagedRow>();

                // StageRows runs only after every referenced image has loaded. If the XML lists no
                // files, stg stays empty and StageRows returns false with an empty error, so the
                // result is "Error in name: " with nothing after the colon.
                if (FetchStagedImageRowsForImageInfo(targetInfo, src, stg, out error, xmlFilename) &&
                    StageRows(stg, out error))
                {
                    foreach (var row in stg)
                        processedFiles.Add(Path.Combine(folderPath, row.FileName));

                    return true;
                }

                // Only errors for missing files are retried; "Invalid image path" is not. The wait
                // is 600 ms after the first attempt and 1200 ms after the second. After the third
                // attempt there is no wait, and the loop ends with the attempt count in the error.
                if (error.Contains("Missing image", StringComparison.OrdinalIgnoreCase) ||
                    error.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    if (attempt < maxAttempts)
                        Thread.Sleep(600 * attempt);
                    continue;
                }

                error = $"Error in {xmlFilename}: {error}";
                return false;
            }

            error = $"Error in {xmlFilename} after {maxAttempts} tries: {error}";
            return false;
        }

        /* ------------------------------------------------------------------ */
        /*  ZIP ENTRY-POINT                                                   */
        /* ------------------------------------------------------------------ */
        public static bool ProcessZip(Stream zipStream, out string error, out MAC_Address? mac)
        {
            error = "";
            mac = null;

            // Because leaveOpen is false, disposing the archive when the method ends also disposes
            // the caller's stream.
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);

            // Entries are matched by name only, so an XML file in any subfolder of the archive is
            // included, and every match is processed.
            var xmlEntries = zip.Entries.Where(e =>
                    e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (xmlEntries.Count == 0) {
                error = "ZIP must contain at least one XML.";
                return false;
            }

            // A single bucket collects rows for all XML entries, so no row reaches the table
            // unless every entry loads. A failing entry still triggers the deletion cleanup for
            // its own MAC.
            List<StagedRow> bucket = new List<StagedRow>();
            var src = new ZipImageSource(zip);

            foreach (var entry in xmlEntries) {
                if (!TryParseXml(entry, out var freshXml, out error))
                    return false;

                EslImageInfo targetInfo;
                if (EslImageUpdater.EslList.ContainsKey(freshXml.MAC)) {
                    targetInfo = EslImageUpdater.EslList.GetItem(freshXml.MAC);
                    targetInfo.Merge(freshXml);
                }
                else targetInfo = freshXml;

                if (!FetchStagedImageRowsForImageInfo(targetInfo, src, bucket, out error, entry.Name)) {
                    error = "Error in " + entry.Name + ": " + error;
                    // mac is set only when image loading or staging fails. It stays null after a
                    // parse error, after success, and when StageRows fails.
                    mac = targetInfo.MAC;
                    return false;
                }
            }
            return StageRows(bucket, out error);
        }

        /* ------------------------------------------------------------------ */
        /*  SHARED HELPERS                                                    */
        /* ------------------------------------------------------------------ */
        static bool TryParseXml(ZipArchiveEntry xmlEntry,
            out EslImageInfo? eslInfo, out string error)
        {
            using var st = xmlEntry.Open();
            return TryParseXmlStream(st, out eslInfo, out error);
        }

        static bool TryParseXmlStream(Stream xmlStream,
            out EslImageInfo? eslInfo, out string error)
        {
            error = "";
            eslInfo = null;

            // The source stream is buffered into memory so the parser always receives a stream
            // positioned at 0.
            using var ms = new MemoryStream();
            xmlStream.CopyTo(ms);
            ms.Position = 0;

            // Any exception thrown while constructing the object is turned into a false return,
            // with the exception message in the error.
            try        { eslInfo = new EslImageInfo(ms); return true; }
            catch (Exception ex) { error = "XML parse error: " + ex.Message; return false; }
        }

        /// <summary>
        /// Pairs an XML image entry with its decoded bitmap until the rows are built.
        /// </summary>
        private sealed record LoadedImage(EslImage Meta, SKBitmap Bitmap);

        /// <summary>
        ///  Loads every image that the xml references.<br/>
        ///  All file–system access is delegated to <paramref name="src"/>, so this works
        ///  identically for a folder on disk or an entry inside a ZIP.
        /// </summary>
        static bool FetchStagedImageRowsForImageInfo(
            EslImageInfo info,
            IImageSource src,
            List<StagedRow> staged,
            out string error,
            string xmlFilename)
        {
            error = "";

            MAC_Address mac = info.MAC;
            // An invalid MAC returns before the cleanup block, so nothing is deleted and no event
            // fires for it.
            if (!mac.IsValidEsl) {
                error = "Invalid MAC in '" + xmlFilename + "'.";
                return false;
            }

            if (!TryLoadImages(src, info, mac, out var imgs, out error) ||
                !PrepareRows(mac, info, imgs, staged, out error))
            {
                // Any failure in loading or row preparation empties the entry, calls
                // ProcessImageDeletesForMac for the MAC with no page list, and raises the
                // product-deleted event. This cleanup runs on every failed attempt, including
                // attempts that ProcessFolder will retry.
                info.Images.Clear();
                info.Id = null;

                ImageTableHelper.ProcessImageDeletesForMac(mac, null);
                EslImageGenerator.OnProductDeletedEvent(info);

                return false;
            }
            return true;
        }

        /* ---------- image I/O (stream-based) --------------------------------------- */
        static bool TryLoadImages(
            IImageSource src,
            EslImageInfo info,
            MAC_Address mac,
            out List<LoadedImage>? images,
            out string error)
        {
            images = [];
            error  = "";

            // The expected size comes from the device variant for this MAC.
            var variant = EslNetworkController.EslVariantByAddress(mac);
            int wantW   = variant.Width;
            int wantH   = variant.Height;

            // Entries with a blank File value are skipped, so they produce no row and are not
            // checked.
            foreach (var meta in info.Images.Where(r =>
                                 !string.IsNullOrWhiteSpace(r.File)))
            {
                // Loading stops at the first image that cannot be opened. Bitmaps decoded before
                // that point are dropped along with the false return.
                if (!src.TryOpenImage(meta.File!, out var rawStream, out error))
                    return false;                               // already a clean error

                using (rawStream)
                using (var ms = new MemoryStream())
                {
                    rawStream.CopyTo(ms);
                    ms.Position = 0;

                    var bmp = SKBitmap.Decode(ms);
                    if (bmp == null) {
                        error = $"Cannot decode: {meta.File} from {src.SourceDescription}";
                        return false;
                    }
                    // For an UNKNOWN variant any size is accepted. Otherwise a rotated image also
                    // passes: if 200×100 is expected, a 100×200 bitmap matches.
                    if (variant != EslVariant.UNKNOWN &&
                        !MatchesDimensions(bmp, wantW, wantH)) {
                        error = $"Wrong size for {meta.File}: " +
                                $"{bmp.Width}×{bmp.Height}, expected {wantW}×{wantH} (or rotated)";
                        return false;
                    }
                    images.Add(new LoadedImage(meta, bmp));
                }
            }
            return true;
        }

        /* ---------- bucket preparation --------------------------------------------- */
        static bool PrepareRows(
            MAC_Address mac,
            EslImageInfo eslInfo,
            List<LoadedImage> imgs,
            List<StagedRow> bucket,
            out string error)
        {
            error = "";
            try {
                // Rows are added in page order.
                foreach (var item in imgs.OrderBy(i => i.Meta.Page)) {
                    // When ImageId_Local is null, every row for this entry gets image id 1.
                    bucket.Add(new StagedRow(
                        mac,
                        item.Meta.Page,
                        eslInfo.ImageId_Local ?? 1,
                        item.Bitmap,
                        item.Meta.LedSettings,
                        item.Meta.NfcSettings,
                        item.Meta.ButtonSettings,
                        eslInfo,
                        item.Meta.File!));
                }
                return true;
            }
            catch (Exception ex) {
                error = "Staging failed: " + ex.Message;
                return false;
            }
        }

        /* ---------- bulk DB upsert / delete ---------------------------------------- */
        static bool StageRows(List<StagedRow> rows, out string error)
        {
            error = "";
            // An empty list returns false without setting an error message.
            if (rows.Count == 0)
                return false;

            try {
                // A single lock covers the whole commit, so all groups are written under it.
                lock (ImageTableHelper.ImageTableLockObject) {
                    // Rows are grouped by their Info object. Rows from different XML files that
                    // merged into the same EslList entry end up in one group.
                    foreach (IGrouping<EslImageInfo, StagedRow> grp in rows.GroupBy(r => r.Info)) {
                        var info = grp.Key;
                        var origStatus = info.ImageStatus;
                        bool anyChanged = false;

                        List<EslImage> uploadImages = new List<EslImage>();

                        if (info.HasAssignedId) {                 // product was found previously …
                            /* upserts */
                            foreach (var r in grp) {
                                EslImage uploadImage = new EslImage() {
                                    Page   = r.PageId,
                                    Bitmap = r.Bitmap,
                                    LedSettings = r.Led,
                                    ButtonSettings = r.Button,
                                    NfcSettings = r.Nfc,
                                    Id = r.ImageId
                                };
                                uploadImages.Add(uploadImage);

                                // Because of the |= operator, every row is still written after one
                                // of them reports a change. The call receives info and uploadImage
                                // by ref.
                                anyChanged |= ImageTableHelper.UpdateImageInTable( 
                                                 r.Mac, ref info, ref uploadImage);
                            }

                            /* deletions ( per MAC) */
                            foreach (var byMac in grp.GroupBy(r => r.Mac)) {
                                // The distinct page ids for each MAC are passed to the delete
                                // step.
                                anyChanged |= ImageTableHelper.ProcessImageDeletesForMac(
                                                    byMac.Key,
                                                    byMac.Select(r => r.PageId).Distinct());
                            }

                            // info.Images is replaced with the uploaded set only when some table
                            // write reported a change.
                            if (anyChanged) {
                                info.Images.Clear();
                                info.Images.AddRange(uploadImages);
                            }

                            // The save event also fires for unchanged rows when the original
                            // status carried any JsonApiFlags bit.
                            if (anyChanged || (origStatus & UpdateFlags.JsonApiFlags) != 0) {
                                EslImageGenerator.OnProductChangedEvent(info, UpdateFlags.SaveFlags); 
                            }
                        }
                        else {                                    // unknown to the ESL tag
                            // If the entry has no assigned id, its MACs' rows are deleted and the
                            // product-deleted event fires, yet the method still returns true.
                            foreach (var mac in grp.Select(r => r.Mac).Distinct()) {
                                ImageTableHelper.ProcessImageDeletesForMac(mac, null);
                            }
                            EslImageGenerator.OnProductDeletedEvent(info);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) {
                // Groups that were handled before the exception keep their table changes.
                error = "Commit failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts the expected width and height in either orientation.
        /// </summary>
        static bool MatchesDimensions(SKBitmap bmp, int w, int h)
            => (bmp.Width == w && bmp.Height == h) ||
               (bmp.Width == h && bmp.Height == w);
    }
}
