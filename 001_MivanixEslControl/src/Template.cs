/*
 * Builds and maintains the list of label templates kept as XML files in the normalized template
 * folder, pairing each template with an enabled flag. A selection file in that folder lists the
 * enabled templates in order. InitTemplateSelector returns those first, marked true, followed by
 * the other XML files there that parse to a template with a Variant, marked false. The
 * SaveTemplates overloads and Delete each reload that list, change one or more pairs, and write
 * only the enabled entries back through SaveTemplateSelectionFile, so list order becomes selection
 * order. Preview renders a PNG from templates and a data row, and GetLayersAvailableForVariant
 * maps layer names to the template files that supply them for one display type.
 */
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Timers;

namespace Mivanix.EslControl
{
    /// <summary>Methods to deal with the ESL templates</summary>
    public  class Template
    {
        /// <summary>List of all templates and create/delete template selection file if needed</summary>
        /// <returns>List of all templates</returns>
        public static List<(EslTemplate Template, bool Enabled)> InitTemplateSelector()
        {
            try
            {
                // A failure here is only logged; the existence check below then decides whether
                // anything can be loaded.
                Directory.CreateDirectory(Properties.Settings.Default.NormalizedTemplateFolder);
            }
            catch (Exception ex)
            {
                EslController.LogException("InitTemplateSelector: " + ex.Message);
            }
            // With no XML files in the folder, the selection file is neither read nor created, and
            // an empty list is returned.
            try
            {
                //check if folder exists
                if (Directory.Exists(Properties.Settings.Default.NormalizedTemplateFolder)
                    && Directory.GetFiles(Properties.Settings.Default.NormalizedTemplateFolder, "*.xml").Length > 0)
                {
                    // Set up list of templates selected to preview
                    // first check if the config file exists, and if so get the template filenames
                    List<EslTemplate> availableTemplates = SetTemplateSelectionFile();
                    // Enabled entries keep the order of the selection file and disabled ones are
                    // appended after them, which the SaveTemplates overloads rely on when they
                    // rewrite the file.
                    List<(EslTemplate Template, bool Enabled)> templates = LoadEnabledTemplates(availableTemplates).Select(template => (template, true)).ToList();
                    List<(EslTemplate Template, bool Enabled)> templatesDisabled = LoadDisabledTemplates(availableTemplates).Select(template => (template, false)).ToList();
                    return templates.Concat(templatesDisabled).ToList();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the loaders discards partial results and yields the empty
                // list below.
                EslController.LogException("InitTemplateSelector: " + ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
            return new List<(EslTemplate Template, bool Enabled)>();
        }

        ///<summary>TemplateSelection.xml determines which templates are added to the template set
        /// On creation of the set all templates are added and saved to TemplateSelection.xml
        /// This function sets the array, and creates TemplateSelection if needed</summary>
        ///<returns>Array of templates </returns>
        private static List<EslTemplate> SetTemplateSelectionFile()
        {
            List<EslTemplate> availableTemplates;
            var templateFile = System.IO.Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, Properties.Settings.Default.DefaultTemplateFile);
            try
            {
                //Try and Set templateArray
                availableTemplates = EslImgLayout.ParseTemplateFile(templateFile);
            }
            catch   //create TemplateSelection.xml as it didn't exist or is garbled
            {
                // An empty list is both returned and written, replacing an unreadable file, so the
                // folder's templates then load as disabled.
                availableTemplates = new();
                try
                {
                    EslImgLayout.SaveTemplates(templateFile, availableTemplates);
                }
                catch (Exception ex)
                {
                    // If saving also fails, the empty list is still returned and the next call
                    // parses and tries to save again.
                    EslController.LogException("Error saving template selection: " + ex.Message);
                }
            }
            return availableTemplates;
        }

        /// <summary>
        /// Refreshes each selection entry with the Variant and IsCalendar from the first entry of
        /// its own template file. Entries whose file is missing or fails to parse are still
        /// returned with the values stored in the selection file; only entries with an empty
        /// FileName are dropped. A null list gives an empty list.
        /// </summary>
        private static List<EslTemplate> LoadEnabledTemplates(List<EslTemplate> Templates)
        {
            List<EslTemplate> templates = new();
            if (Templates != null)
            {
                foreach (var template in Templates)
                {
                    if (string.IsNullOrEmpty(template.FileName)) { continue; }
                    var templateFile = System.IO.Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, template.FileName);
                    try
                    {
                        //Check if template is valid
                        if (!string.IsNullOrEmpty(template.FileName) && System.IO.File.Exists(templateFile))
                        {
                            List<EslTemplate> args = EslImgLayout.ParseTemplateFile(templateFile);
                            if (args != null && args.Count > 0)
                            {
                                template.Variant = args[0].Variant;
                                template.IsCalendar = args[0].IsCalendar;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        EslController.LogException($"Invalid template: {templateFile} ({ex.Message})");
                    }
                    // Added outside the try, so a parse error is logged but does not drop the
                    // entry.
                    templates.Add(template);
                }
            }
            return templates;
        }

        /// <summary>
        /// Returns XML files in the template folder that are not in the selection. It skips the
        /// selection file itself (matched case-sensitively), files that parse to nothing, and files
        /// whose first entry has no Variant. An error on one file is logged and only that file is
        /// skipped.
        /// </summary>
        private static List<EslTemplate> LoadDisabledTemplates(List<EslTemplate> Templates)
        {
            List<EslTemplate> templates = new();
            //search for all templates in folder
            foreach (var availableTemplateFile in Directory.GetFiles(Properties.Settings.Default.NormalizedTemplateFolder, "*.xml"))
            {
                try
                {
                    //Skip setting file
                    if (Path.GetFileName(availableTemplateFile).Equals(Properties.Settings.Default.DefaultTemplateFile))
                        continue;

                    var disabledTemplate = new EslTemplate()
                    {
                        FileName = System.IO.Path.GetFileName(availableTemplateFile),
                        Variant = null
                    };
                    //Check if template is valid
                    if (System.IO.File.Exists(availableTemplateFile))
                    {
                        List<EslTemplate> args = EslImgLayout.ParseTemplateFile(availableTemplateFile);
                        if (args == null || args.Count == 0)
                            continue;
                        disabledTemplate.Variant = args[0].Variant;
                        disabledTemplate.IsCalendar = args[0].IsCalendar;
                    }
                    //Skip enabled templates
                    bool validFile = false;
                    if (Templates != null)
                        foreach (var enabledTemplate in Templates)
                        {
                            // Matching against the selection ignores case, so "A.xml" in the
                            // selection hides "a.xml" on disk.
                            if (enabledTemplate.FileName.ToLower().Equals(disabledTemplate.FileName.ToLower()))
                            {
                                validFile = true;
                                break;
                            }
                        }
                    if (validFile)
                        continue;
                    //Skip invalid templates (Parsed but with no variant)
                    if (string.IsNullOrEmpty(disabledTemplate.Variant))
                        continue;

                    templates.Add(disabledTemplate);
                }
                catch (Exception ex)
                {
                    EslController.LogException($"Invalid template: {availableTemplateFile} ({ex.Message})");
                }
            }
            return templates;
        }

        /// <summary>Create a preview bitmap from template and data</summary>
        /// <param name="Templates">The templates to use</param>
        /// <param name="row">The data to use</param>
        /// <returns>The preview image as a png blob</returns>
        public static byte[] Preview(List<EslTemplate> Templates, object[] row, EslLink link = null)
        {
            // Templates must hold at least one entry: index 0 is read before the try, and its
            // Variant selects the default link.
            var variant = Templates[0].Variant;
            link = link ?? new EslLink(variant);

            SKBitmap imageData = null;


            try
            {
                EslImageGenerator.GeneratePreviewImage(ref imageData, Templates, row, link );
            }
            catch (Exception ex)
            {
                EslController.LogException(ex.Message);
            }
            finally
            {
                // Whether generation threw or left the bitmap null, a blank bitmap is used
                // instead, sized from the first template or from the link's variant dimensions, so
                // a preview image is still produced.
                if (imageData == null)
                {
                    imageData = new SKBitmap(Templates[0]?.Width ?? link.eVariant.Width, Templates[0]?.Height ?? link.eVariant.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                }
            }


            //Get image as data
            using MemoryStream ms = new();
            using SKManagedWStream ws = new(ms);
            imageData.Encode(ws, SKEncodedImageFormat.Png, 100);
            // The bitmap is disposed once encoded; the returned bytes come from the memory stream.
            imageData.Dispose();

            return ms.ToArray();
        }

        ///<summary>If the selected template exists, it will copy it to templates</summary>
        public static void SetTemplateFile()
        {
            // Every error is swallowed, including the FileNotFoundException thrown below for a
            // missing selection file, so callers get no signal either way.
            try{
                string srcFile= Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, Properties.Settings.Default.DefaultTemplateFile);
                if (File.Exists(srcFile))
                {
                    // The copy goes to a Templates subfolder of the input folder under the same
                    // file name; that folder is created on demand.
                    string destFile = Path.Combine(Properties.Settings.Default.NormalizedInputFolder,"Templates"+Path.DirectorySeparatorChar+Properties.Settings.Default.DefaultTemplateFile);

                    if (!Directory.Exists(Path.GetDirectoryName(destFile)))
                        Directory.CreateDirectory(Path.GetDirectoryName(destFile));

                    // An existing copy is deleted first because File.Copy without overwrite fails
                    // when the target exists.
                    if(File.Exists(destFile)){File.Delete(destFile);}
                    File.Copy(srcFile, destFile);
                }
                else
                    throw new FileNotFoundException();

            }catch{}
        }

        /// <summary>Save template selection to file</summary>
        /// <param name="templates">List of templates, with pair indicating selection</param>
        /// <returns>Indication of success</returns>
        public static bool SaveTemplateSelectionFile(List<(EslTemplate Template, bool Enabled)> templates)
        {
            // Only pairs that are enabled and have a template are written, in list order. Disabled
            // ones are absent from the file, which is how InitTemplateSelector tells them apart.
            var templateFile = System.IO.Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, Properties.Settings.Default.DefaultTemplateFile);
            List<EslTemplate> templateList = new();
            foreach (var template in templates)
            {
                var templ = template.Template;
                if (templ != null && template.Enabled)
                    templateList.Add(templ);
            }
            try
            {
                EslImgLayout.SaveTemplates(templateFile, templateList);
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is turned into false; any other exception from saving
                // reaches the caller.
                EslController.LogException("Error saving template selection: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets page and condition on one template and marks it enabled before rewriting the
        /// selection. fileName must equal an entry's FileName exactly, case included; otherwise
        /// FirstOrDefault gives a default pair whose null Template makes the assignments below
        /// throw.
        /// </summary>
        public static void SaveTemplates(string fileName, int page, string condition)
        {
            var templates = InitTemplateSelector();
            var templatePair = templates.FirstOrDefault(p => Equals(p.Template.FileName, fileName));
            templatePair.Template.Condition = condition;
            templatePair.Template.Page = page;
            // Tuples compare by their items, and the template is the same object just changed, so
            // FindIndex finds the original slot and the position is kept. Enabling a formerly
            // disabled template therefore saves it after all enabled ones: with enabled [a, b] and
            // disabled [c], enabling c saves a, b, c.
            templates[templates.FindIndex(item => item.Equals(templatePair))] = (templatePair.Template, true);
            SaveTemplateSelectionFile(templates);
        }
        /// <summary>
        /// Disabling drops the pair, so the saved selection omits it; it reappears as disabled on
        /// the next load if its file is still valid. Enabling goes through the overload above,
        /// which keeps the current Page but clears Condition to null.
        /// </summary>
        public static void SaveTemplates(string fileName, bool enabled)
        {
            var templates = InitTemplateSelector();
            var templatePair = templates.FirstOrDefault(p => Equals(p.Template.FileName, fileName));
            if (!enabled)
            {
                templates.Remove(templatePair);
                SaveTemplateSelectionFile(templates);
            }
            else
                SaveTemplates(fileName, templatePair.Template.Page, null);
        }

        /// <summary>
        /// Reorders the selection: each named pair is taken out and appended, so named templates
        /// end up last, in the order given. With enabled [a, b, c] and names [c, a], the list
        /// becomes [a, b, c] and then [b, c, a], and b, c, a is saved. A name that matches nothing
        /// appends a default pair, which saving ignores because its Template is null. Named
        /// disabled templates stay disabled.
        /// </summary>
        public static void SaveTemplates(string[] fileNames)
        {
            var templates = InitTemplateSelector();
            foreach (var fileName in fileNames)
            {
                var templatePair = templates.FirstOrDefault(p => Equals(p.Template.FileName, fileName));
                templates.Remove(templatePair);
                templates.Add(templatePair);
            }
            SaveTemplateSelectionFile(templates);
        }
        /// <summary>Delete a template: Remove from Template directory</summary>
        /// <param name="fileName">Template File Name</param>
        public static void Delete(string fileName)
        {
            // The entry is removed from the selection file first and the XML is deleted after; if
            // that delete throws, the file remains and can load as a disabled template.
            SaveTemplates(fileName, false);
            System.IO.File.Delete(System.IO.Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, fileName));
        }
        /// <summary>
        /// Gets a list of list with templates available for the variant of Ean Mac 
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetLayersAvailableForVariant(MAC_Address mac)
        {
            var variant = EslNetworkController.EslVariantByAddress(mac);
            Dictionary<string, string> result = new Dictionary<string, string>();
            // An address with no known variant or display type gives an empty dictionary.
            if (variant == EslVariant.UNKNOWN || variant.DisplayType == DisplayVariant.UNKNOWN)
            {
                return result;
            }

            try
            {
                // Both enabled and disabled templates are searched; the value text labels disabled
                // ones " (inactive)".
                foreach (var (template, isEnabled) in InitTemplateSelector())
                {
                    try
                    {
                        // Only the first character of the template's Variant picks its display
                        // type, and templates for other display types are skipped. Any error
                        // inside one template skips just that template.
                        if (DisplayVariant.FromShortString(template.Variant[0]) != variant.DisplayType) { continue; }
                        var templates = EslImgLayout.ParseTemplateFile(System.IO.Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, template.FileName));
                        if (templates == null || templates.Count == 0) continue;
                        string templateName = $"{template.FileName}{(isEnabled ? "" : " (inactive)")}";

                        // Leading layers named BACKGROUND (any case) are dropped. When exactly one
                        // layer remains, it is renamed to the empty key, so a single-layer
                        // template counts as a background layer.
                        EslTemplate[] AvailableTemplates = templates.SkipWhile(x => x.Name != null && x.Name.Equals("BACKGROUND", StringComparison.OrdinalIgnoreCase)).ToArray();
                        if (AvailableTemplates.Length == 0) continue;
                        if (AvailableTemplates.Length == 1)
                        {
                            AvailableTemplates[0].Name = "";
                        }
                        foreach (var availableTemplate in AvailableTemplates)
                        {
                            // BACKGROUND layers that come after other layers are skipped here as
                            // well.
                            if (availableTemplate.Name != null && availableTemplate.Name.Equals("BACKGROUND", StringComparison.OrdinalIgnoreCase)) continue;
                            string key = availableTemplate.Name ?? ""; // Use an empty string as the key if Name is null
                            // Each key collects a comma-separated list of the templates that
                            // provide a layer of that name.
                            if (result.ContainsKey(key))
                            {
                                result[key] += $", {templateName}";
                            }
                            else
                            {
                                result.Add(key, templateName);
                            }
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }

            // The dictionary is rebuilt so the empty background key is added first and the other
            // keys follow in sorted order. Example: a.xml with [BACKGROUND, PRICE] gives {"":
            // "a.xml"}; an inactive b.xml with [BACKGROUND, PRICE, PROMO] then adds PRICE and
            // PROMO, each mapped to "b.xml (inactive)".
            if (result.Count > 0)
            {
                //move the background layer to the start of the collection
                var background = result.ContainsKey("") ? result[""] : null;
                result.Remove("");
                // OrderBy here uses the default string comparer, which is culture-sensitive.
                var ordered = result.OrderBy(x => x.Key);
                result = new Dictionary<string, string>();
                if (background != null) { result.Add("", background); }
                foreach (var item in ordered)
                {
                    result.Add(item.Key, item.Value);
                }
            }
            return result;
        }
    }
}
