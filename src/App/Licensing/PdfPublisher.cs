/*
 * Plots layouts of the active drawing into one output file through the publish engine: as PDF with
 * one plot configuration, or as a raster image with another. Both public entry points check the
 * document, the output path and the plotting state, then resolve the requested names against the
 * drawing's layouts in a read-only transaction. They pass a list of exact layout names to
 * PlotLayouts, which picks a media size for each layout from the device's canonical media names
 * and drives the engine page by page. Failures come back as a ValueHolder<string> message and
 * success as an ExportResult. PlotLayouts changes a system variable and the current layout for the
 * plot, and its finally block restores both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AcadRibbon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Reports;
using StringTables;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace App.Licensing
{
    internal static class PdfPublisher
    {
        /// <summary>
        /// Device configuration names go both to PlotConfigManager.SetCurrentConfig and to
        /// SetPlotConfigurationName, so they must name configurations the plotter manager can load.
        /// </summary>
        private const string PdfPlotConfigName = "DWG To PDF.pc3";

        private const string PngPlotConfigName = "PublishToWeb PNG.pc3";

        /// <summary>
        /// This is read on every access, so each call sees whichever document is current at that
        /// moment.
        /// </summary>
        private static Document ActiveDoc
        {
            get { return DocumentResolver.Current; }
        }

        private static object PlotNoDoc()
        {
            return new ValueHolder<string>(StringTable.Text244());
        }

        /// <summary>
        /// Returns either a ValueHolder&lt;string&gt; error or PlotLayouts' result. A null or empty
        /// name list, or any name equal to the table's all-layouts token (case-insensitive),
        /// selects every paper-space layout in sorted order. Otherwise each name must match a
        /// layout case-insensitively, and duplicates are kept, so a name given twice is plotted
        /// twice.
        /// </summary>
        public static object PublishLayouts(string[] layout_names, string pdf_path, string plot_area)
        {
            Document doc = ActiveDoc;
            if (doc == null) return PlotNoDoc();
            if (string.IsNullOrWhiteSpace(pdf_path))
                return new ValueHolder<string>(StringTable.Text253());
            string pdfError = FilePathValidator.ValidatePath(pdf_path, new string[] { StringTable.Text254() });
            if (pdfError != null) return new ValueHolder<string>(pdfError);

            // Path errors are reported before plotting-state errors, so a bad path is caught even
            // when no plot could start.
            object preconditions = ActivePlotPreconditions(doc);
            if (preconditions != null) return preconditions;

            Database db = doc.Database;
            List<string> resolved;
            // This transaction only reads layout names and is never committed.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                List<Layout> layouts = LayoutResolver.GetSortedLayouts(db, tr);
                List<string> requested = (layout_names ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
                if (requested.Count == 0 || requested.Any(n => n.Equals(StringTable.GetString718(), StringComparison.OrdinalIgnoreCase)))
                {
                    resolved = layouts.Where(l => !l.ModelType).Select(l => l.LayoutName).ToList();
                }
                else
                {
                    resolved = new List<string>();
                    foreach (var n in requested)
                    {
                        Layout lay = layouts.FirstOrDefault(t => t.LayoutName.Equals(n, StringComparison.OrdinalIgnoreCase));
                        // The first unknown name stops the whole request, and the message lists
                        // every layout name. Returning here disposes the transaction.
                        if (lay == null)
                            return new ValueHolder<string>(string.Concat(StringTable.Text255(), n, StringTable.Text256(), string.Join(StringTable.Text245(), layouts.Select(t => t.LayoutName))));
                        // The layout's stored name is kept rather than the request, so "layout1"
                        // becomes the drawing's own casing.
                        resolved.Add(lay.LayoutName);
                    }
                }
            }
            // For example, a drawing with only model space and an all-layouts request ends up
            // here.
            if (resolved.Count == 0)
                return new ValueHolder<string>(StringTable.Text257());
            return PlotLayouts(doc, resolved, StringTable.Text258(), pdf_path, false, 0, plot_area);
        }

        /// <summary>
        /// Plots one layout, which may be model space, as a raster file. A blank name falls back to
        /// the table's default layout name.
        /// </summary>
        public static object PublishLayout(string layout_name, string png_path, int width, string plot_area)
        {
            Document doc = ActiveDoc;
            if (doc == null) return PlotNoDoc();
            if (string.IsNullOrWhiteSpace(png_path))
                return new ValueHolder<string>(StringTable.Text253());
            string pngError = FilePathValidator.ValidatePath(png_path, new string[] { StringTable.Text259() });
            if (pngError != null) return new ValueHolder<string>(pngError);

            object preconditions = ActivePlotPreconditions(doc);
            if (preconditions != null) return preconditions;

            Database db = doc.Database;
            string resolvedName;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                List<Layout> layouts = LayoutResolver.GetSortedLayouts(db, tr);
                string requested = string.IsNullOrWhiteSpace(layout_name) ? StringTable.Text260() : layout_name.Trim();
                Layout lay = layouts.FirstOrDefault(t => t.LayoutName.Equals(requested, StringComparison.OrdinalIgnoreCase));
                if (lay == null)
                    return new ValueHolder<string>(string.Concat(StringTable.Text255(), requested, StringTable.Text256(), string.Join(StringTable.Text245(), layouts.Select(t => t.LayoutName))));
                resolvedName = lay.LayoutName;
            }
            // A width of zero or below becomes 1600, so ClosestPixelName always gets a positive
            // target.
            return PlotLayouts(doc, new List<string> { resolvedName }, StringTable.Text261(), png_path, true, width > 0 ? width : 1600, plot_area);
        }

        /// <summary>
        /// Reads width, height and unit from a canonical media name through named regex groups.
        /// Both numbers are parsed with the invariant culture, so a decimal point is expected
        /// whatever the user's locale.
        /// </summary>
        private static bool TryParseCanonicalName(string name, out double w, out double h, out string unit)
        {
            // On a failed match the outputs are zero and the default unit, and callers must check
            // the return value.
            w = h = 0;
            unit = StringTable.Text91();
            Match m = CanonicalNameRegex.Match(name);
            if (!m.Success) return false;
            w = double.Parse(m.Groups[StringTable.Text276()].Value, CultureInfo.InvariantCulture);
            h = double.Parse(m.Groups[StringTable.Text277()].Value, CultureInfo.InvariantCulture);
            // The unit is lowercased so callers can compare it with plain equality.
            unit = m.Groups[StringTable.Text278()].Value.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Scales by 25.4 only when the unit equals this one table entry; any other unit passes
        /// through unchanged. The equality check is exact, which works because
        /// TryParseCanonicalName lowercases the unit.
        /// </summary>
        internal static double ToMillimeters(double v, string unit) => unit == StringTable.Text281() ? v * 25.4 : v;

        private static readonly Regex CanonicalNameRegex = new Regex(StringTable.Text280(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Pick the media name the plot should ask the plot engine for:
        /// an exact match is used verbatim; otherwise the device entry whose sorted dimensions are closest.
        /// </summary>
        private static string ResolveMediaName(List<string> options, string requested)
        {
            // Null here makes PlotLayouts stop with a media error.
            if (options.Count == 0) return null;
            string exact = options.FirstOrDefault(o => o.Equals(requested, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // When the requested name does not parse, take the first entry with the preferred
            // unit, else the first entry.
            if (!TryParseCanonicalName(requested, out double rw, out double rh, out string ru))
                return options.FirstOrDefault(o => TryParseCanonicalName(o, out _, out _, out string u) && u == StringTable.CachedText758()) ?? options[0];

            // Both sides are normalized to millimetres and ordered short then long, so portrait
            // and landscape entries of one size are equally close. For example, a request of 297
            // by 210 becomes short 210, long 297.
            double shortSide = ToMillimeters(rw, ru);
            double longSide = ToMillimeters(rh, ru);
            if (shortSide > longSide) { double t = longSide; longSide = shortSide; shortSide = t; }

            string best = null;
            double bestDist = double.MaxValue;
            foreach (var n in options)
            {
                // Entries in the unit that ClosestPixelName keeps are skipped, so raster sizes
                // never stand in for paper sizes.
                if (TryParseCanonicalName(n, out double pw, out double ph, out string pu) && pu != StringTable.Text279())
                {
                    double ew = ToMillimeters(pw, pu);
                    double eh = ToMillimeters(ph, pu);
                    if (ew > eh) { double t = eh; eh = ew; ew = t; }
                    // Distance is the sum of side differences. For a request of 210 by 297, a
                    // 215.9 by 279.4 entry scores 5.9 + 17.6 = 23.5. The strict less-than keeps
                    // the earlier entry on ties.
                    double d = Math.Abs(ew - shortSide) + Math.Abs(eh - longSide);
                    if (d < bestDist) { bestDist = d; best = n; }
                }
            }
            // If no entry parses, the device's first entry is used.
            return best ?? options[0];
        }

        /// <summary>
        /// Only entries in the table's pixel unit count, and only their width is compared. With a
        /// target of 1600 and widths 1280 and 1920, both distances are 320 and the earlier entry
        /// wins. Returns null when no entry qualifies.
        /// </summary>
        private static string ClosestPixelName(List<string> options, int targetWidth)
        {
            string best = null;
            double bestDist = double.MaxValue;
            foreach (var n in options)
            {
                if (TryParseCanonicalName(n, out double nw, out double nh, out string nu) && nu == StringTable.Text279())
                {
                    double d = Math.Abs(nw - targetWidth);
                    if (d < bestDist) { bestDist = d; best = n; }
                }
            }
            return best;
        }

        private static object PlotLayouts(Document doc, List<string> layoutNames, string configName, string outputPath, bool isRaster, int pixels, string plotArea)
        {
            Database db = doc.Database;
            // A relative path is resolved against the process's current directory. An existing
            // file is deleted so that the File.Exists check after plotting reflects this run only.
            string directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (File.Exists(outputPath)) File.Delete(outputPath);

            object dpPersist = null;
            // The system variable is saved and set to 0 for the plot. If reading it fails,
            // dpPersist stays null and nothing is restored later.
            try { dpPersist = Application.GetSystemVariable(StringTable.Text265()); Application.SetSystemVariable(StringTable.Text265(), 0); }
            catch (Exception e) { DiagnosticLog.LogInfo($"{StringTable.Text266()}{e.Message}"); }

            LayoutManager layoutManager = LayoutManager.Current;
            // The current layout is switched once per plotted page, so the starting one is kept
            // for the finally block.
            string startLayout = layoutManager.CurrentLayout;
            var mediaUsed = new List<string>();
            try
            {
                // The document stays locked for every settings change and for the whole engine
                // run.
                using (doc.LockDocument())
                {
                    PlotSettingsValidator pv = PlotSettingsValidator.Current;
                    var plotInfos = new List<PlotInfo>();
                    PlotConfig deviceConfig = null;
                    // If the configuration cannot be made current, the failure is only logged and
                    // the PlotInfos get no DeviceOverride.
                    try { PlotConfigManager.SetCurrentConfig(configName); deviceConfig = PlotConfigManager.CurrentConfig; }
                    catch (Exception e)
                    {
                        DiagnosticLog.LogInfo($"{StringTable.Text267()}{configName}{StringTable.Text268()}{e.Message}");
                    }

                    foreach (var layoutName in layoutNames)
                    {
                        // Each layout is made current before its settings are read and overridden.
                        layoutManager.CurrentLayout = layoutName;
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                            Layout lay = (Layout)tr.GetObject(dict.GetAt(layoutName), OpenMode.ForRead);

                            // The overrides go to a copy of the layout's settings, so the layout
                            // opened for read is left as it was.
                            var settings = new PlotSettings(lay.ModelType);
                            settings.CopyFrom(lay);

                            // Name of the source layout's declared paper.
                            string declaredMedia = settings.CanonicalMediaName;

                            pv.SetPlotConfigurationName(settings, configName, null);
                            // The media list is refreshed after the device changes, so the options
                            // below come from the new device.
                            pv.RefreshLists(settings);
                            var options = pv.GetCanonicalMediaNameList(settings).Cast<string>().ToList();
                            string media = isRaster ? ClosestPixelName(options, pixels) : ResolveMediaName(options, declaredMedia);
                            // Returning here still runs the finally block, so the system variable
                            // and starting layout are restored.
                            if (media == null)
                                return new ValueHolder<string>(isRaster ? StringTable.Text271() : string.Concat(StringTable.Text269(), configName, StringTable.Text270(), layoutName, StringTable.Text109()));

                            pv.SetCanonicalMediaName(settings, media);
                            mediaUsed.Add(media);

                            if (lay.ModelType)
                            {
                                // In model space, a plot area equal to the table entry gives
                                // Display, and anything else, null included, gives Extents. Paper
                                // layouts plotted to PDF keep their own plot type and scale.
                                PlotType plotType = (plotArea ?? StringTable.Text91()).Trim().ToLowerInvariant() == StringTable.Text272() ? PlotType.Display : PlotType.Extents;
                                pv.SetPlotType(settings, plotType);
                            }
                            else if (isRaster) pv.SetPlotType(settings, PlotType.Extents);
                            // Model space and raster output are scaled to fit and centered on the
                            // chosen media.
                            if (lay.ModelType || isRaster)
                            {
                                pv.SetUseStandardScale(settings, true);
                                pv.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                                pv.SetPlotCentered(settings, true);
                            }

                            var info = new PlotInfo { Layout = lay.ObjectId, OverrideSettings = settings };
                            if (deviceConfig != null) info.DeviceOverride = deviceConfig;
                            // Each PlotInfo is validated before it is queued, so a bad combination
                            // throws here and is reported by the outer catch.
                            new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                            plotInfos.Add(info);
                            tr.Commit();
                        }
                    }

                    // The first layout must be current before BeginDocument, which takes its
                    // settings from plotInfos[0].
                    layoutManager.CurrentLayout = layoutNames[0];
                    using (PlotEngine pe = PlotFactory.CreatePublishEngine())
                    {
                        // The engine calls must stay in this nesting: plot, document, then Begin
                        // and End calls for each page, then closing in reverse. BeginDocument
                        // writes to outputPath as one file with one copy.
                        pe.BeginPlot(null, null);
                        pe.BeginDocument(plotInfos[0], doc.Name, null, 1, true, outputPath);
                        for (int i = 0; i < plotInfos.Count; i++)
                        {
                            layoutManager.CurrentLayout = layoutNames[i];
                            var pageInfo = new PlotPageInfo();
                            // The third argument marks the final page, so the engine knows the
                            // document ends after it.
                            pe.BeginPage(pageInfo, plotInfos[i], i == plotInfos.Count - 1, null);
                            pe.BeginGenerateGraphics(null);
                            pe.EndGenerateGraphics(null);
                            pe.EndPage(null);
                        }
                        pe.EndDocument(null);
                        pe.EndPlot(null);
                    }
                }
            }
            catch (Exception e) { return new ValueHolder<string>(StringTable.Text273() + e.Message); }
            finally
            {
                // This restore runs after every exit from the try block, including early returns
                // and caught exceptions.
                if (dpPersist != null)
                {
                    // Best effort restore of the prior disk file setting.
                    try { Application.SetSystemVariable(StringTable.Text265(), dpPersist); } catch { }
                }
                // Put the starting layout back.
                try
                {
                    // The layout is set back only if it differs, which avoids a needless layout
                    // switch.
                    if (!string.Equals(layoutManager.CurrentLayout, startLayout, StringComparison.OrdinalIgnoreCase))
                        layoutManager.CurrentLayout = startLayout;
                }
                catch (Exception e)
                {
                    DiagnosticLog.LogInfo($"{StringTable.Text274()}{startLayout}{StringTable.Text163()}{e.Message}");
                }
            }

            // A missing file after an apparently normal run is reported as an error, not as
            // success.
            if (!File.Exists(outputPath))
                return new ValueHolder<string>(StringTable.Text275());
            // Reports success, the full output path, the file size in bytes, the page count, the
            // plotted layout names and the media chosen for each, in page order.
            return new ExportResult<bool, string, long, int, List<string>, List<string>>(true, outputPath, new FileInfo(outputPath).Length, layoutNames.Count, layoutNames, mediaUsed);
        }

        /// <summary>
        /// Returns null when plotting may proceed; otherwise returns the message for the first
        /// failed check. The checks run in this order: active document, command context, no plot
        /// already in progress.
        /// </summary>
        private static object ActivePlotPreconditions(Document doc)
        {
            if (!DocumentResolver.IsActiveDocument(doc)) return new ValueHolder<string>(StringTable.Text262());
            if (!CommandDispatcher.InCommandContext) return new ValueHolder<string>(StringTable.Text263());
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                return new ValueHolder<string>(StringTable.Text264());
            return null;
        }
    }
}
