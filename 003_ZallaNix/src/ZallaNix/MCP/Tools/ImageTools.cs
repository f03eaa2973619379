/*
 * Places image files and PDF pages into a Revit view, and edits images that are already placed.
 * PlaceImagesTool checks the request before it reaches Revit and expands each entry into one Item
 * per PDF page. On the Revit thread it then resolves the view, picks a layout region for images
 * that have no point, and in one write scope creates every instance, resizes it, lays out the
 * auto-placed ones in rows, and reports them. EditImagesTool sends each edit to EditOne, and all
 * edits in a call share one set of types already reloaded. Within an edit, the file swap runs
 * first, then the reload, size, location and layer, so each later step works on the instance the
 * swap may have recreated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The images Revit puts on a sheet or in an annotation view: a scan of the
    /// title block, a revision PDF, a photograph. Revit calls each one an
    /// ImageInstance. Revit places only the current page of a PDF, so a
    /// multi-page file takes one placement per page.
    /// </summary>
    internal static class PlaceImagesTool
    {
        /// <summary>
        /// All argument checks run before RevitDispatcher.RunAsync, so a malformed request is
        /// rejected before any view or transaction is touched.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            JObject request = args ?? throw new McpException(-32602, "request is required.");
            var images = request["images"] as JArray;
            if (images == null || images.Count == 0)
                throw new McpException(-32602, "images is required: [{path, page? | pages?, point?, anchor?, width?, height?}, ...].");

            long? viewId            = request.Value<long?>("viewId");
            double? dpi             = request.Value<double?>("resolution");
            // A null dpi is passed on unchanged to FindOrCreateType for every item.
            if (dpi != null && (dpi < 18 || dpi > 1200))
                throw new McpException(-32602, "resolution is in dots per inch, 18 to 1200 (Revit's range; 150 is the default for a PDF, 300 for fine print).");
            ImageTypeSource source  = ImageShared.ParseSource(request.Value<string>("source"));
            // When the drawLayer key is absent the layer stays null and placed images keep the
            // layer Revit gives them.
            DrawLayer? layer        = request["drawLayer"] == null
                ? null : ImageShared.ParseLayer(request.Value<string>("drawLayer"));
            // Zero means rows are filled by width: an image starts a new row once it would cross
            // the region's right edge.
            int columns             = request.Value<int?>("columns") ?? 0;
            if (columns < 0)
                throw new McpException(-32602, "columns must be 1 or more (0 or omitted: as many as fit across).");
            // The gap is in Revit's internal feet, so the default 1/24 is half an inch between
            // images and between rows.
            double gap              = ArgParse.ReadNamedLength(request, "gap") ?? 1.0 / 24.0;

            // ---- every pair (page, placement) we are about to place ---------
            var items = new List<Item>();
            for (int index = 0; index < images.Count; index++)
            {
                string at = $"images[{index}]";
                var image = images[index] as JObject
                    ?? throw new McpException(-32602, at + " must be an object {path, page?, point?, ...}.");

                string path = ImageShared.RequireFile(image.Value<string>("path"), at);
                bool pdf    = ImageShared.IsPdf(path);

                // "page" or "pages", not both: "pages" is the full list of pages.
                if (image["page"] != null && image["pages"] != null)
                    throw new McpException(-32602, at + ": pass page OR pages, not both.");
                var many = image["pages"] as JArray;
                // Without "pages" the list holds just "page", or page 1 if that is also missing,
                // so an ordinary image yields [1].
                List<int> pages = many == null
                    ? new List<int> { image.Value<int?>("page") ?? 1 }
                    : many.Select(t => t.Value<int>()).ToList();
                if (pages.Count == 0) throw new McpException(-32602, at + ".pages is empty.");
                // An explicit page 1 on a non-PDF passes, because it is the same as the default.
                if (!pdf && (pages.Count > 1 || pages[0] != 1))
                    throw new McpException(-32602, $"{at}: page / pages apply to a PDF only; '{Path.GetFileName(path)}' is an image.");
                if (pages.Any(p => p < 1))
                    throw new McpException(-32602, at + ": pages are numbered from 1.");

                XYZ point               = ArgParse.ReadPoint(image["point"], $"{at}.point");
                // Every page of one entry would share the same point and sit on top of one
                // another, so a point is allowed only for a single page.
                if (point != null && pages.Count > 1)
                    throw new McpException(-32602, at + ": point places one image; with several pages omit point and they are laid out in rows.");
                BoxPlacement anchor     = ImageShared.ParseAnchor(image.Value<string>("anchor"), at + ".");
                double? width           = ArgParse.ReadNamedLength(image, "width");
                double? height          = ArgParse.ReadNamedLength(image, "height");

                // Each page becomes its own Item with its own label; pages [2,3] of images[0] give
                // "images[0] page 2" and "images[0] page 3".
                foreach (int page in pages)
                    items.Add(new Item
                    {
                        Path = path, Page = page, Point = point, Anchor = anchor,
                        Width = width, Height = height,
                        At = pages.Count > 1 ? $"{at} page {page}" : at,
                    });
            }
            // The cap counts items after page expansion, so 30 PDFs of 4 pages each (120 items)
            // are refused even though images has only 30 entries.
            if (items.Count > 100)
                throw new McpException(-32602, $"At most 100 images per call ({items.Count} asked, counting every page).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument ui = DocumentTarget.Resolve(uiapp, args);
                Document doc  = ui.Document;
                View view     = AnnotationShared.ResolveView(ui, viewId);
                // The view is checked before any transaction opens, so an unsuitable view changes
                // nothing.
                if (!ImageInstance.IsValidView(view))
                    throw new McpException(
                        -32003,
                        $"Revit does not take images in '{view.Name}' ({view.ViewType}). Place them on a sheet, or in a drafting view, plan, section, elevation or legend.",
                        new JObject
                        {
                            ["kind"]    = "ViewTakesNoImages",
                            ["viewId"]  = view.Id.GetIdValue(),
                        });

                // Auto-placed images get the region they are laid out in.
                bool anyAuto = items.Any(it => it.Point == null);
                (double left, double bottom, double right, double top)? region = null;
                string regionSource = null;
                // A region is needed only if at least one item has no point. When every image has
                // its own point, no title block or region is required.
                if (anyAuto)
                {
                    var given = args["region"] as JObject;
                    if (given != null)
                    {
                        XYZ min = ArgParse.ReadPoint(given["min"], "region.min", requireZ: true);
                        XYZ max = ArgParse.ReadPoint(given["max"], "region.max", requireZ: true);
                        // The corners are sorted, so they can be given in either order: min (2,1)
                        // and max (0,3) give left 0, bottom 1, right 2, top 3.
                        region = (Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
                        regionSource = "region";
                    }
                    else if (view is ViewSheet sheet && SheetShared.TitleBlockArea(doc, sheet) is { } tb)
                    {
                        // A sheet's usable body: its title block, inside the margins.
                        region = (tb.Item1 + 1.0 / 12.0, tb.Item2 + 1.0 / 12.0,
                                  tb.Item3 - 1.0 / 12.0, tb.Item4 - 1.0 / 12.0);
                        // The title-block area is shrunk by 1/12 foot (one inch) on each side
                        // before the images are laid out.
                        regionSource = "titleBlock";
                    }
                    else
                        throw new McpException(-32602,
                            view is ViewSheet
                                ? "This sheet has no title block to lay the images out in: give each image a point, or pass region {min, max}."
                                : $"'{view.Name}' is not a sheet: give each image a point, or pass region {{min, max}} for the images to be laid out in.",
                            new JObject { ["kind"] = "NoLayoutRegion" });
                }

                // Creation, layout and reporting all run inside this single write scope. An
                // exception for any item leaves the lambda before any report is built.
                return McpWriteScope.Write(uiapp, doc, "Place images", () =>
                {
                    // This list holds only the types that FindOrCreateType reports as newly
                    // created here, not the ones it found.
                    var placedTypes       = new List<long>();
                    var inView            = new List<(ImageInstance image, Item given)>();
                    var outside           = new HashSet<ElementId>();
                    JArray report         = new JArray();

                    // --- place everything (at its point, or at the origin until laid out) ---
                    foreach (var item in items)
                    {
                        // Items with the same path, page, dpi and source go through the same
                        // lookup, and wasNew separates loaded types from reused ones.
                        ImageType type = ImageShared.FindOrCreateType(doc, item.Path, item.Page, dpi, source, out bool wasNew);
                        if (wasNew) placedTypes.Add(type.Id.GetIdValue());
                        // Auto-placed images go at the origin for now, and the row layout below
                        // moves each one into place.
                        XYZ place = item.Point ?? XYZ.Zero;

                        ImageInstance placed;
                        try
                        {
                            // For auto-placed items the requested anchor is ignored, because the
                            // layout positions them by their top-left corner.
                            using (var options = new ImagePlacementOptions(place, item.Point != null ? item.Anchor : BoxPlacement.TopLeft))
                                placed = ImageInstance.Create(doc, view, type.Id, options);
                        }
                        catch (System.Exception ex)
                        {
                            throw new McpException(-32003,
                                $"{item.At}: Revit could not place the image in '{view.Name}': {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" });
                        }

                        // The resize comes before SetLocation, so the anchor corner lands on the
                        // requested point at the final size.
                        ImageShared.Resize(placed, item.Width, item.Height, lockProportions: null);
                        if (layer != null) placed.DrawLayer = layer.Value;
                        if (item.Point != null) placed.SetLocation(item.Point, item.Anchor);
                        inView.Add((placed, item));
                    }
                    // Regeneration comes before the layout reads Width and Height, so the resized
                    // dimensions are used.
                    doc.Regenerate();

                    // --- fill the region: rows, top to bottom -------------------------
                    if (region != null)
                    {
                        var (left, bottom, right, top) = region.Value;
                        double x = left, rowTop = top, tallest = 0;
                        int inRow = 0;
                        foreach (var (image, item) in inView)
                        {
                            if (item.Point != null) continue;                       // you placed this one yourself
                            double w = image.Width, h = image.Height;
                            // The first image in a row never wraps, even if it is wider than the
                            // region. Example with columns 0 and right 1: x 0.7 plus w 0.4 gives
                            // 1.1, which passes 1, so the image starts the next row.
                            bool newRow = inRow > 0 && ((columns > 0 && inRow >= columns) || (columns == 0 && x + w > right + 1e-9));
                            // The next row sits below the tallest image of the row just finished,
                            // plus the gap.
                            if (newRow) { x = left; rowTop -= tallest + gap; tallest = 0; inRow = 0; }
                            // Top-left corner, so the row's tops line up.
                            image.SetLocation(new XYZ(x, rowTop, 0), BoxPlacement.TopLeft);
                            // Images that overflow are still placed; they are only flagged. The
                            // 1e-6 tolerance stops rounding from marking an exact fit.
                            if (x + w > right + 1e-6 || rowTop - h < bottom - 1e-6) outside.Add(image.Id);
                            // x moves past this image and the gap, and tallest tracks the row's
                            // highest image for the next row drop.
                            x += w + gap; tallest = Math.Max(tallest, h); inRow++;
                        }
                    }
                    // A second regeneration makes the reported locations reflect the layout moves.
                    doc.Regenerate();

                    // --- report -----------------------------------------------------------
                    foreach (var (image, item) in inView)
                    {
                        var row = new JObject();
                        ImageShared.Report(doc, image, row);
                        row["autoPlaced"] = item.Point == null;
                        if (outside.Contains(image.Id)) row["outsideRegion"] = true;
                        report.Add(row);
                    }

                    // placedCount counts instances, so a 3-page PDF entry adds 3.
                    var result = new JObject
                    {
                        ["viewId"]            = view.Id.GetIdValue(),
                        ["viewName"]          = view.Name,
                        ["isSheet"]           = view is ViewSheet,
                        ["placedCount"]       = report.Count,
                        ["images"]            = report,
                        ["newImageTypeIds"]   = McpJson.Ids(placedTypes),
                    };
                    if (region != null)
                    {
                        result["layoutRegion"]       = SheetShared.Rect(region.Value.left, region.Value.bottom, region.Value.right, region.Value.top);
                        result["layoutRegionSource"] = regionSource;
                    }
                    var notes = new JArray();
                    if (outside.Count > 0)
                        notes.Add($"{outside.Count} image(s) run past the layout region (outsideRegion:true): make them smaller (width / height), use fewer columns, or place the rest on another sheet.");
                    // Outside a sheet, widths and heights are model lengths, and the note uses the
                    // view's scale to give the printed size.
                    if (!(view is ViewSheet))
                        notes.Add($"Sizes are in the model in '{view.Name}': at its scale (1:{view.Scale}) an image prints at its width ÷ {view.Scale}.");
                    if (notes.Count > 0) result["notes"] = notes;
                    return result;
                });
            });
        }

        /// <summary>One (page, placement) pair that will become one ImageInstance.</summary>
        private sealed class Item
        {
            /// <summary>
            /// A null Point marks an item for auto-layout. At is the label used in error messages,
            /// with the page added when an entry has several pages.
            /// </summary>
            public string   Path;
            public int      Page;
            public XYZ      Point;
            public BoxPlacement Anchor;
            public double?  Width;
            public double?  Height;
            public string   At;
        }
    }

    /// <summary>
    /// Resize, move, move to another page / file, and re-import an image. Needs
    /// the image's id, which describe_sheet and get_element_data hand back.
    /// </summary>
    internal static class EditImagesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            JObject request = args ?? throw new McpException(-32602, "request is required.");
            JToken raw = request["edits"];
            var edits  = raw as JArray;
            if (edits == null || edits.Count == 0)
                throw new McpException(-32602, "edits is required: [{imageId, point? | moveBy?, anchor?, width?, height?, lockProportions?, path?, page?, resolution?, drawLayer?, reloadFromDisk?}].");
            // The edit count is capped before dispatch, so an oversized batch never reaches Revit.
            if (edits.Count > 200)
                throw new McpException(-32602, "edits: at most 200 per call.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit images", () =>
                {
                    var report = new JArray();
                    // This set is shared by every edit in the call, so a type used by several
                    // images is reloaded from disk only once.
                    var reloaded = new HashSet<ElementId>();
                    for (int index = 0; index < edits.Count; index++)
                    {
                        // The index is copied into a per-iteration variable so the lambda captures
                        // this edit's position and not the loop counter.
                        int at = index;
                        // Each edit's result or failure becomes one report entry through
                        // FamilyDrawingShared.Item, labelled "edits" with its index.
                        report.Add(FamilyDrawingShared.Item("edits", at, () =>
                            EditOne(doc, edits[at] as JObject ?? throw new McpException(-32602, "must be an object."), reloaded),
                            "Nothing was changed (rolled back)."));
                    }
                    return new JObject { ["editedCount"] = report.Count, ["images"] = report };
                });
            });
        }

        /// <summary>
        /// Applies one edit in a fixed order: file swap, reload, size, location, layer. The result
        /// reports the final instance and a "changed" list that must not be empty.
        /// </summary>
        private static JObject EditOne(Document doc, JObject e, HashSet<ElementId> reloaded)
        {
            long raw          = e.Value<long?>("imageId") ?? throw new McpException(-32602, "imageId is required (describe_sheet images, or get_element_data).");
            ImageInstance image = doc.GetElement(DmExtensions.MakeElementId(raw)) as ImageInstance
                ?? throw new McpException(-32002,
                    $"imageId {raw} is not a placed image (got {AnnotationShared.Describe(doc, raw)}).",
                    new JObject { ["kind"] = "NotAnImage" });

            if (e["point"] != null && e["moveBy"] != null)
                throw new McpException(-32602, "pass point OR moveBy, not both.");

            // ---- the file: swap it, or re-read it from disk ----------------------
            var changed = new JArray();
            long? previousImageId = null;
            // oldType tracks the current type. After a swap it is set to the new type, so a reload
            // in the same edit applies to the new file.
            var oldType = doc.GetElement(image.GetTypeId()) as ImageType;

            // Any one of these four keys asks for a different type. The keys not given are
            // inherited from the current type where possible.
            bool wantNewFile = e["path"] != null || e["page"] != null || e["resolution"] != null || e["source"] != null;
            if (wantNewFile)
            {
                // Without a new path, the current type's path is kept, for example to change only
                // the page of the same PDF.
                string path = e["path"] != null ? ImageShared.RequireFile(e.Value<string>("path"), "edit") : oldType?.Path;
                if (string.IsNullOrEmpty(path))
                    throw new McpException(-32003, $"Image {raw} has no file path to re-page; pass path.");
                // Only an inherited path is checked for existence here, because a given path has
                // already been through RequireFile.
                if (e["path"] == null && !File.Exists(path))
                    throw new McpException(-32003,
                        $"Image {raw}'s file '{path}' is no longer there; pass path to point it at the new file.", new JObject { ["kind"] = "FileNotFound", ["path"] = path });

                // The old page is kept only when both the old and the new file are PDFs. Old PDF
                // page 3 swapped to a PNG gives page 1.
                int page  = e.Value<int?>("page") ?? (ImageShared.IsPdf(path) && oldType != null && ImageShared.IsPdf(oldType.Path) ? oldType.PageNumber : 1);
                if (!ImageShared.IsPdf(path) && e["page"] != null && page != 1)
                    throw new McpException(-32602, "page applies to a PDF only.");
                // The resolution is inherited only when the path is unchanged; a new file without
                // a resolution passes null.
                double? dpi = e.Value<double?>("resolution") ?? (e["path"] == null && oldType != null ? oldType.Resolution : (double?)null);
                ImageTypeSource src = e["source"] != null ? ImageShared.ParseSource(e.Value<string>("source")) : (oldType?.Source ?? ImageTypeSource.Import);

                ImageType type = ImageShared.FindOrCreateType(doc, path, page, dpi, src, out bool wasNew);
                // If the lookup returns the instance's current type, nothing is deleted and this
                // block adds nothing to changed.
                if (type.Id != image.GetTypeId())
                {
                    // Revit has no "set image type" API, so remember where the image was,
                    // delete it, and place a copy under the new type.
                    if (!(doc.GetElement(image.OwnerViewId) is View owner))
                        throw new McpException(-32003, $"Image {raw} has no owner view to place its new page in.");

                    // Centre, size, proportion lock and layer are read before the delete, because
                    // the instance is gone afterwards.
                    XYZ center = image.GetLocation(BoxPlacement.Center);
                    double w = image.Width, h = image.Height;
                    bool wasLocked = image.LockProportions;
                    DrawLayer keptLayer = image.DrawLayer;

                    // The recreated instance gets a new id, which is why previousImageId is
                    // reported.
                    doc.Delete(image.Id);
                    using (var placement = new ImagePlacementOptions(center, BoxPlacement.Center))
                        image = ImageInstance.Create(doc, owner, type.Id, placement);
                    // With a locked ratio only the width is restored, and the height follows the
                    // new file's proportions. When unlocked, both dimensions are restored.
                    if (wasLocked) { image.LockProportions = true; image.Width = w; }
                    else           { image.LockProportions = false; image.Width = w; image.Height = h; }
                    image.DrawLayer = keptLayer;
                    // The centre is set again because the size changes above may have shifted it.
                    image.SetLocation(center, BoxPlacement.Center);

                    changed.Add(wasNew ? "imageType (loaded)" : "imageType");
                    previousImageId = raw;
                    oldType = type;
                }
            }

            if (e.Value<bool?>("reloadFromDisk") == true)
            {
                if (oldType == null || !oldType.CanReload())
                    throw new McpException(-32003,
                        $"Image {raw}'s file can't be reloaded (an imported image keeps its own copy; pass path to replace it).", new JObject { ["kind"] = "CannotReload" });
                // HashSet.Add returns false for a type already reloaded in this call. The reload
                // is skipped, but the edit still lists reloadFromDisk.
                if (reloaded.Add(oldType.Id))
                {
                    try { oldType.Reload(); }
                    catch (System.Exception ex)
                    { throw new McpException(-32003, "Revit could not reload '" + oldType.Path + "': " + ex.Message, new JObject { ["kind"] = "ImageLoadFailed" }); }
                }
                changed.Add("reloadFromDisk");
            }

            // ---- size, position, layer ------------------------------------------------
            double? width      = ArgParse.ReadNamedLength(e, "width");
            double? height     = ArgParse.ReadNamedLength(e, "height");
            bool?   locked     = e.Value<bool?>("lockProportions");
            // Setting only lockProportions also goes through Resize and counts as a size change.
            if (width != null || height != null || locked != null)
            {
                BoxPlacement anchor = ImageShared.ParseAnchor(e.Value<string>("anchor"));
                // The anchor corner is read before the resize and put back afterwards, so the
                // image grows or shrinks away from that corner.
                XYZ corner          = image.GetLocation(anchor);
                ImageShared.Resize(image, width, height, locked);
                // The corner is not restored when the edit also moves the image, because the move
                // below sets the final position.
                if (e["point"] == null && e["moveBy"] == null) image.SetLocation(corner, anchor);
                changed.Add("size");
            }

            if (e["point"] is JObject point)
            {
                image.SetLocation(ArgParse.ReadPoint(point, "point", requireZ: true), ImageShared.ParseAnchor(e.Value<string>("anchor")));
                changed.Add("location");
            }
            else if (e["moveBy"] is JObject moveBy)
            {
                XYZ delta = ArgParse.ReadVector(moveBy, "moveBy", requireZ: true);
                // Z is dropped so the image moves only within the view's plane.
                ElementTransformUtils.MoveElement(doc, image.Id, new XYZ(delta.X, delta.Y, 0));
                changed.Add("location");
            }

            if (e["drawLayer"] != null)
            {
                image.DrawLayer = ImageShared.ParseLayer(e.Value<string>("drawLayer"));
                changed.Add("drawLayer");
            }
            // An edit that requests nothing is an error rather than an empty success.
            if (changed.Count == 0)
                throw new McpException(-32602, "nothing to change: pass point / moveBy, width / height, lockProportions, path, page, resolution, source, drawLayer or reloadFromDisk.");

            // Regeneration comes before Report reads the instance, so the reported size and
            // location are current.
            doc.Regenerate();
            var result = new JObject();
            ImageShared.Report(doc, image, result);
            if (previousImageId != null) result["previousImageId"] = previousImageId.Value;
            result["changed"] = changed;
            return result;
        }
    }
}
