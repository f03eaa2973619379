/*
 * Checks and parses the arguments that image tools share, finds or creates the Revit image type
 * for a file, resizes a placed image and reports it as JSON. A tool first passes its path through
 * RequireFile, turns its text options into Revit values with ParseSource, ParseLayer and
 * ParseAnchor, then gets a type from FindOrCreateType. That call creates an element when no match
 * is loaded, so it runs inside an open transaction. Resize and Report work on an instance that
 * already exists. Every refusal is an McpException whose data carries a "kind" for the caller.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the image tools share: the file an image comes from, its image type (one per file, page, resolution and
    /// source, reused when it is loaded already), the anchor, layer and source names, resizing, and the report.
    /// </summary>
    internal static class ImageShared
    {
        /// <summary>
        /// Lower-case on purpose: RequireFile lower-cases the extension before the lookup. The list
        /// is also joined into the error message, so users see the accepted set.
        /// </summary>
        static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".pdf" };

        /// <summary>
        /// A null path is treated as empty and is not a PDF. The comparison ignores case, so
        /// "Plan.PDF" counts.
        /// </summary>
        public static bool IsPdf(string path) => string.Equals(Path.GetExtension(path ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);

        /// <summary>An absolute path to an existing image or PDF file.</summary>
        public static string RequireFile(string path, string at)
        {
            // A whitespace-only path counts as missing, not as a bad path.
            if (string.IsNullOrWhiteSpace(path))
                throw new McpException(McpErrorCodes.InvalidParams, at + ": path is required (an image or PDF file).", new JObject { ["kind"] = "MissingArgument", ["argument"] = "path" });
            // Trims before the checks, and the trimmed path is what is returned and matched
            // against loaded types.
            path = path.Trim();
            // A relative path would be resolved against the process's current directory, so it is
            // refused.
            if (!Path.IsPathRooted(path))
                throw new McpException(McpErrorCodes.InvalidParams, $"{at}: '{path}' is not an absolute path.", new JObject { ["kind"] = "PathNotAbsolute" });
            // Checked before existence, so an existing "C:\a\plan.DWG" fails as NotAnImageFile,
            // not FileNotFound.
            if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{at}: '{Path.GetFileName(path)}' is not a file Revit places as an image ({string.Join(", ", Extensions)}).",
                    new JObject { ["kind"] = "NotAnImageFile" });
            if (!File.Exists(path))
                throw new McpException(-32002, $"{at}: '{path}' does not exist.", new JObject { ["kind"] = "FileNotFound", ["path"] = path });
            return path;
        }

        public static ImageTypeSource ParseSource(string s)
        {
            // Null means the default, import. Case and surrounding spaces are ignored ("Link "
            // gives Link), but the error quotes the text as given.
            switch ((s ?? "import").Trim().ToLowerInvariant())
            {
                case "import": return ImageTypeSource.Import;
                case "link": return ImageTypeSource.Link;
                default: throw new McpException(McpErrorCodes.InvalidParams, $"source '{s}' is not import or link.");
            }
        }

        public static DrawLayer ParseLayer(string s)
        {
            // Unlike source and anchor, there is no default here: null becomes "" and is refused.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "foreground": return DrawLayer.Foreground;
                case "background": return DrawLayer.Background;
                default: throw new McpException(McpErrorCodes.InvalidParams, $"drawLayer '{s}' is not foreground or background.");
            }
        }

        /// <summary>Which point of the image a location names: center (default), topLeft, topRight, bottomLeft, bottomRight.</summary>
        public static BoxPlacement ParseAnchor(string s, string prefix = "")
        {
            // Hyphens, underscores and spaces are removed first, so "top-left", "Top_Left" and
            // "top left" all match "topleft". A null anchor means center.
            switch ((s ?? "center").Trim().Replace("-", "").Replace("_", "").Replace(" ", "").ToLowerInvariant())
            {
                case "center": case "centre": return BoxPlacement.Center;
                case "topleft": return BoxPlacement.TopLeft;
                case "topright": return BoxPlacement.TopRight;
                case "bottomleft": return BoxPlacement.BottomLeft;
                case "bottomright": return BoxPlacement.BottomRight;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams, $"{prefix}anchor '{s}' is not center, topLeft, topRight, bottomLeft or bottomRight.");
            }
        }

        /// <summary>The image type of this file, page, resolution and source: the loaded one, or a new one (wasNew).</summary>
        public static ImageType FindOrCreateType(Document doc, string path, int page, double? dpi, ImageTypeSource source, out bool wasNew)
        {
            // Without dpi, a PDF gets 150 and a raster gets 72. The same resolved value is used
            // for the match and for the creation, so omitting dpi reuses a 72-dpi PNG type made
            // earlier with explicit dpi 72.
            double resolution = dpi ?? (IsPdf(path) ? 150 : 72);
            // Reuses the first loaded type with the same path (any case), page, resolution within
            // 1e-6 and source. One file at 150 and at 300 dpi therefore gives two types.
            ImageType hit = new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>()
                .FirstOrDefault(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase) && t.PageNumber == page
                    && Math.Abs(t.Resolution - resolution) < 1e-6 && t.Source == source);
            // Set before either return, so callers learn whether a type was added.
            wasNew = hit == null;
            if (hit != null) return hit;
            try
            {
                using (var options = new ImageTypeOptions(path, false, source) { PageNumber = page, Resolution = resolution })
                    return ImageType.Create(doc, options);
            }
            catch (Exception ex) when (!(ex is McpException))
            {
                throw new McpException(McpErrorCodes.Refused, $"Revit could not load '{Path.GetFileName(path)}'{(IsPdf(path) ? " page " + page : "")}: {ex.Message}",
                    new JObject { ["kind"] = "ImageLoadFailed", ["path"] = path });
            }
        }

        /// <summary>
        /// Sets the image's size: lockProportions first when given; width and height both given set both (the
        /// proportions unlocked); one alone keeps the proportions when they are locked.
        /// </summary>
        public static void Resize(ImageInstance image, double? width, double? height, bool? lockProportions)
        {
            // A missing size is replaced by 1, so only the sizes that are given are checked. A
            // zero or negative size fails before anything changes.
            if ((width ?? 1) <= 0 || (height ?? 1) <= 0)
                throw new McpException(McpErrorCodes.InvalidParams, "width and height must be more than 0.");
            // Applied before the sizes, so a single width or height follows the new lock setting.
            if (lockProportions.HasValue) image.LockProportions = lockProportions.Value;
            if (width.HasValue && height.HasValue)
            {
                // With proportions locked, setting Height would rescale Width again. When both
                // sizes are given, the lock ends false even if lockProportions was true.
                if (image.LockProportions) image.LockProportions = false;
                image.Width = width.Value;
                image.Height = height.Value;
            }
            else if (width.HasValue) image.Width = width.Value;
            else if (height.HasValue) image.Height = height.Value;
        }

        /// <summary>The image as the tools report it: its type and file, its view, its size and corners, layer and lock.</summary>
        public static void Report(Document doc, ImageInstance image, JObject row)
        {
            row["imageId"] = image.Id.GetIdValue();
            row["imageTypeId"] = image.GetTypeId().GetIdValue();
            // Type fields are written only when the type resolves as an ImageType. Otherwise the
            // row has no path, resolution or source.
            if (doc.GetElement(image.GetTypeId()) is ImageType type)
            {
                row["path"] = type.Path;
                if (IsPdf(type.Path)) row["page"] = type.PageNumber;
                row["resolution"] = type.Resolution;
                // Lower-cased enum names ("import", "link"), the same words ParseSource accepts.
                row["source"] = type.Source.ToString().ToLowerInvariant();
            }
            row["viewId"] = image.OwnerViewId.GetIdValue();
            McpUnits.SetNamedLength(row, "width", image.Width);
            McpUnits.SetNamedLength(row, "height", image.Height);
            // Only three of the five BoxPlacement points are reported.
            row["center"] = McpGeom.Point(image.GetLocation(BoxPlacement.Center));
            row["topLeft"] = McpGeom.Point(image.GetLocation(BoxPlacement.TopLeft));
            row["bottomRight"] = McpGeom.Point(image.GetLocation(BoxPlacement.BottomRight));
            // Gives "foreground" or "background", the words ParseLayer reads.
            row["drawLayer"] = image.DrawLayer.ToString().ToLowerInvariant();
            row["lockProportions"] = image.LockProportions;
        }
    }
}
