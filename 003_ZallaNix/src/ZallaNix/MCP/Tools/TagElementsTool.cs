/*
 * Handles the tag_elements request. Arguments are validated on the calling thread, then a closure
 * passed to RevitDispatcher.RunAsync resolves the document, view and tag types. Targets come
 * either from explicit ids or from a category collector over the view, with underlay-only elements
 * dropped, and each target is then screened for visibility, an existing tag and minimum curve
 * length. Every surviving element is tagged inside one transaction wrapped in a TransactionGroup.
 * After a regenerate, the per-tag rows gain head position, shown and value flags, and the problems
 * collected along the way become warnings in the JSON result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// tag_elements: tag a list of elements or every element of a category visible in a view.
    /// Tags are tag instances (IndependentTag.Create, or a spatial tag for rooms and spaces).
    /// </summary>
    internal static class TagElementsTool
    {
        /// <summary>
        /// The method is not async, so every argument check before RunAsync throws synchronously
        /// before any Revit work is queued; errors raised inside the closure surface through the
        /// returned task instead.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // A request that still uses the singular tagTypeId is refused rather than ignored, and
            // the error data names the replacement argument so a caller can rename it
            // programmatically.
            if (args["tagTypeId"] != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "tagTypeId was replaced by tagTypeIds (an array: one tag type per tagged category, e.g. a pipe size tag and a duct size tag).",
                    new JObject { ["kind"] = "ArgumentRenamed", ["replacement"] = "tagTypeIds" });

            // exactly ONE target selector
            JArray elementArr = args["elementIds"] as JArray;
            // An empty array counts as absent, so elementIds:[] with no categories fails the
            // exactly-one check below instead of tagging nothing.
            bool hasIds = elementArr != null && elementArr.Count > 0;
            JArray catArr = args["categories"] as JArray;
            bool hasCats = catArr != null && catArr.Count > 0;
            // The equality is true both when neither selector is given and when both are, so
            // elementIds [5] together with a categories array is refused just like an empty
            // request.
            if (hasIds == hasCats)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass exactly one of elementIds (tag these elements) or categories (tag every element of these categories shown in the view).");

            // In category mode requestedIds stays empty, and the reported requestedCount falls
            // back to the number of collected elements.
            List<long> requestedIds = hasIds ? ArgParse.RequireElementIds(args, "elementIds") : new List<long>();
            long? viewId = args.Value<long?>("viewId");
            List<long> tagTypeIds = ArgParse.ReadIdList(args["tagTypeIds"]);
            XYZ headOffset = null;
            // An explicit JSON null is treated like an absent headOffset; any other non-object
            // value throws through the ?? throw expression before ReadVector runs.
            if (args["headOffset"] != null && args["headOffset"].Type != JTokenType.Null)
                headOffset = ArgParse.ReadVector(args["headOffset"] as JObject
                    ?? throw new McpException(McpErrorCodes.InvalidParams,
                        "headOffset must be an object {x, y} in the document's length unit."),
                    "headOffset", true, true);
            // When addLeader is not given, a leader is drawn only if a headOffset moves the head
            // away from the element, so the moved head stays connected to it; an explicit
            // addLeader always wins.
            bool addLeader = args.Value<bool?>("addLeader") ?? (headOffset != null);
            bool includeUnderlay = args.Value<bool?>("includeUnderlay") ?? false;
            // skipAlreadyTagged defaults to true, so running the same request twice does not stack
            // a second tag on each element.
            bool skipTagged = args.Value<bool?>("skipAlreadyTagged") ?? true;
            // The default of 0 switches the length screen in the filter loop off entirely.
            double minLength = ArgParse.ReadNamedLength(args, "minLength") ?? 0;
            // The value is matched case-insensitively but passed on trimmed and with its original
            // casing, so the helpers downstream receive e.g. 'Vertical' exactly as written.
            string orientation = (args.Value<string>("orientation") ?? "horizontal").Trim();
            if (!new[] { "horizontal", "vertical", "alongElement" }.Contains(
                    orientation, StringComparer.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"orientation '{orientation}' is not one of horizontal, vertical, alongElement.");
            // maxResults, defaulting to 100, bounds only the per-tag rows in the result; the
            // number of tags placed is not capped.
            int maxResults = ArgParse.ReadMaxResults(args, 100);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uiDoc.Document;
                View view = AnnotationShared.ResolveView(uiDoc, viewId);

                // --- the tag types: loaded tag FamilySymbols, one per tagged category ---
                List<FamilySymbol> tagTypes = new();
                // Distinct drops repeated ids so no symbol is listed twice; an id that resolves to
                // nothing or to a non-FamilySymbol aborts the request before any change is made.
                foreach (long t in tagTypeIds.Distinct())
                {
                    FamilySymbol fs = doc.GetElement(t.MakeElementId()) as FamilySymbol;
                    if (fs == null)
                        throw new McpException(-32002,
                            $"tagTypeIds entry {t} is not a tag FamilySymbol (got {AnnotationShared.Describe(doc, t)}).",
                            new JObject { ["kind"] = "NotATagType" });
                    tagTypes.Add(fs);
                }
                // Revit's API cannot place keynote tags: a keynote tag made through the API has no
                // key source and draws "?". Refuse up front and point at the working route (assign
                // the key, place in Revit with Annotate > Keynote).
                List<FamilySymbol> keynoteTags = tagTypes.Where(KeynoteShared.IsKeynoteTag).ToList();
                // Every keynote type is collected first, so the error names all offending
                // tagTypeIds entries at once rather than only the first.
                if (keynoteTags.Count > 0)
                    throw new McpException(-32003,
                        "Revit's API cannot place keynote tags: a keynote tag made through the API has no key source and draws '?'. " +
                        "Assign the keys instead (set_parameter, parameter 'Keynote', on the element's TYPE for an element keynote or " +
                        "on the MATERIAL for a material keynote; describe_project_settings sections ['keynotes'] lists the keys), then " +
                        "place the keynotes in Revit with Annotate > Keynote; create_schedule category OST_KeynoteTags makes the keynote legend. " +
                        $"(tagTypeIds {string.Join(", ", keynoteTags.Select(s => s.Id.GetIdValue()))} {(keynoteTags.Count == 1 ? "is a keynote tag type" : "are keynote tag types")}.)",
                        new JObject { ["kind"] = "KeynoteTagsNotInApi" });

                AnnotationShared.RequireLocked3D(view, "Tags");
                // This set is taken once, before any tag exists, and screens each target in the
                // filter loop; after creation a fresh set is read from the regenerated view.
                HashSet<ElementId> shownInView = AnnotationShared.ElementsShownIn(doc, view);

                // --- the element list ---
                List<long> notFound = new();
                int underlaySkipped = 0;
                List<ElementId> elementIds;
                if (hasIds)
                {
                    // Ids that do not resolve go to notFound and are reported in the result rather
                    // than treated as fatal; the request fails only when none of them resolve.
                    TransformHelpers.SplitFoundNotFound(doc, requestedIds, out elementIds, out notFound);
                    if (elementIds.Count == 0)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "None of the requested elementIds resolved in the target document; nothing to tag.",
                            new JObject { ["kind"] = "NoElements" });
                }
                else
                {
                    List<Category> cats = ViewFilterShared.ReadCategories(doc, args);
                    // The collector is scoped to the view and excludes element types, so only
                    // instances of the chosen categories that the view collects become candidates.
                    elementIds = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .WherePasses(new ElementMulticategoryFilter(cats.Select(c => c.Id).ToList()))
                        .ToElementIds()
                        .ToList();
                    if (elementIds.Count == 0)
                        throw new McpException(-32003,
                            $"View '{view.Name}' shows no {string.Join(", ", cats.Select(c => c.Name))}.",
                            new JObject { ["kind"] = "NothingToTag", ["viewId"] = view.Id.GetIdValue() });
                    // Revit draws the view's underlay (other levels) dimmed, but they are not the
                    // view's elements: default to the view's own elements. includeUnderlay:true tags
                    // them too (a plan of level 2 usually wants its own pipes, not level 1's).
                    if (!includeUnderlay)
                    {
                        // Underlay removal happens before the visibility screen, so these elements
                        // are counted in skippedUnderlayCount and never appear in
                        // notVisibleElementIds.
                        HashSet<ElementId> underlayOnly = AnnotationShared.UnderlayOnly(doc, view, elementIds);
                        if (underlayOnly.Count > 0)
                        {
                            elementIds = elementIds.Where(id => !underlayOnly.Contains(id)).ToList();
                            underlaySkipped = underlayOnly.Count;
                            // Dropping the underlay can leave nothing to tag; this gets its own
                            // error so the caller learns that includeUnderlay:true would change
                            // the outcome.
                            if (elementIds.Count == 0)
                                throw new McpException(-32003,
                                    $"View '{view.Name}' shows {string.Join(", ", cats.Select(c => c.Name))} only through its underlay " +
                                    $"({underlayOnly.Count} element(s)), so there is nothing of its own to tag. " +
                                    "Pass includeUnderlay:true to tag them anyway, or tag in the plan of their own level.",
                                    new JObject { ["kind"] = "OnlyUnderlay", ["viewId"] = view.Id.GetIdValue(),
                                                  ["underlayCount"] = underlaySkipped });
                        }
                    }
                }

                // TaggedIn is queried only when skipping is on; otherwise the empty set lets every
                // element through to creation.
                HashSet<ElementId> alreadyTagged = skipTagged ? AnnotationShared.TaggedIn(doc, view, true)
                                                              : new HashSet<ElementId>();
                List<ElementId> toTag = new();
                List<long> hiddenInView = new();
                List<long> skippedTagged = new();
                int skippedShort = 0;
                // The screens run in a fixed order: hidden, then already tagged, then too short,
                // so an element that fails several is counted only under the first. For example, a
                // hidden pipe 0.5 long with minLength 1 is listed in notVisibleElementIds, not in
                // skippedShorterThanMinLength.
                foreach (ElementId id in elementIds)
                {
                    if (!shownInView.Contains(id))   // hidden by crop region / view range / a filter
                    { hiddenInView.Add(id.GetIdValue()); continue; }
                    if (alreadyTagged.Contains(id)) { skippedTagged.Add(id.GetIdValue()); continue; }
                    // Only curve-located elements are measured; point-located elements and
                    // anything without a curve pass this screen whatever minLength is.
                    if (minLength > 0 &&
                        doc.GetElement(id).Location is LocationCurve lc &&
                        lc.Curve != null && lc.Curve.Length < minLength)
                    { skippedShort++; continue; }
                    toTag.Add(id);
                }

                // The view's hidden categories among the elements it does not show: they explain
                // an empty result and the not-visible warning below.
                List<Category> hiddenCategoriesNow = AnnotationShared.HiddenCategoriesOf(doc, view, hiddenInView.Select(i => doc.GetElement(i.MakeElementId())));
                // This error fires only when nothing was tagged and nothing was skipped for
                // another reason; if some elements were skipped as already tagged or too short,
                // the request succeeds with taggedCount 0.
                if (toTag.Count == 0 && skippedTagged.Count == 0 && skippedShort == 0)
                    throw new McpException(-32003,
                        $"None of the requested elements are visible in view '{view.Name}' ({view.ViewType}). " +
                        (hiddenCategoriesNow.Count > 0
                            ? $"The view hides {string.Join(", ", hiddenCategoriesNow.Select(c => c.Name))}: show {(hiddenCategoriesNow.Count == 1 ? "it" : "them")} with " +
                              $"edit_views op graphics showCategories {AnnotationShared.CategoryKeys(hiddenCategoriesNow)}{AnnotationShared.TemplateNote(doc, view)}, or tag in another view."
                            : "A tag can only annotate an element shown in the target view — pass a viewId whose view displays the elements."),
                        new JObject
                        {
                            ["kind"] = "NotVisibleInView",
                            ["viewId"] = view.Id.GetIdValue(),
                            ["hiddenCategories"] = new JArray(hiddenCategoriesNow.Select(c => (JToken)ViewFilterShared.CategoryKey(c)))
                        });

                // --- create ---
                List<string> warnings = new();
                List<Element> createdTags = new();
                // Each element is paired with its tag for the size-unit check after the commit,
                // while createdTags alone feeds the visibility and blank-text checks.
                var created = new List<(Element element, Element tag)>();
                List<Element> notShown = new();
                var noValue = new List<(Element Tag, string Text)>();
                var failed = new Dictionary<string, List<long>>();       // per-category Revit refusals
                var missingType = new Dictionary<string, int>();         // per-category: kept default type
                // Bounded per-row detail, completed with head position, shown and value flags
                // after the regenerate.
                JArray tagRows = new();
                // taggedCount counts every placed tag, while tagRows stops growing at maxResults;
                // the truncation note at the end compares the two.
                int taggedCount = 0;
                // One TransactionGroup wraps the single transaction below: a failure rolls back
                // every tag.
                McpWriteScope scope = null;
                // scope is declared outside the using because AttachWarnings is called on it after
                // this block has ended.
                using (scope = new McpWriteScope(uiapp, 1))
                using (var mcpTxGroup = new TransactionGroup(doc, "Tag elements"))
                {
                    // The group is started before the transaction, so a rollback of the group also
                    // undoes a transaction that was already committed.
                    mcpTxGroup.Start();
                    try
                    {
                        using (Transaction tx = new Transaction(doc, "Tag elements"))
                        {
                            tx.Start();
                            // A FamilySymbol must be active before instances of it can be placed,
                            // so every requested tag type is activated before the first tag is
                            // created or retyped.
                            foreach (FamilySymbol t in tagTypes)
                                if (!t.IsActive) t.Activate();

                            foreach (ElementId id in toTag)
                            {
                                Element e = doc.GetElement(id);
                                // IndependentTag.Create tags a Reference to the whole element;
                                // spatial elements take the other branch and pass the element
                                // itself to CreateSpatialTag.
                                Reference eref = new Reference(e);
                                XYZ tagPoint = AnnotationShared.TagPoint(e, view);
                                Element tag;
                                try
                                {
                                    // TM_ADDBY_CATEGORY lets Revit place the category's default
                                    // tag type; the requested tagTypeIds are applied afterwards
                                    // through ChangeTypeId.
                                    tag = e is SpatialElement sp
                                        ? AnnotationShared.CreateSpatialTag(doc, view, sp, tagPoint, addLeader, orientation)
                                        : (Element)IndependentTag.Create(doc, view.Id, eref, addLeader,
                                              TagMode.TM_ADDBY_CATEGORY,
                                              AnnotationShared.Orientation(e, view, orientation),
                                              tagPoint);
                                }
                                catch (Exception ex)
                                {
                                    // A refused element is grouped by category name plus Revit's
                                    // message, so many pipes failing for the same reason become
                                    // one warning listing their ids; the loop and the transaction
                                    // carry on.
                                    string cat = e.Category?.Name ?? "element";
                                    string reason = cat + ": " + ex.Message;
                                    if (!failed.TryGetValue(reason, out List<long> ids)) failed[reason] = ids = new List<long>();
                                    ids.Add(id.GetIdValue());
                                    continue;
                                }

                                if (tagTypes.Count > 0)
                                {
                                    // The match is by category, and the first listed tag type of
                                    // the tag's category wins, so a second type of the same tag
                                    // category is never applied.
                                    FamilySymbol match = tagTypes.FirstOrDefault(s => s.Category?.Id == tag.Category?.Id);
                                    if (match == null)
                                    {
                                        string cat = tag.Category?.Name ?? "tag";
                                        // Counts the tags per category that found no matching
                                        // entry; e.g. two tags of a category absent from
                                        // tagTypeIds give missingType[cat] = 2 and one warning
                                        // after commit.
                                        missingType[cat] = missingType.TryGetValue(cat, out int n) ? n + 1 : 1;
                                    }
                                    else if (tag.GetTypeId() != match.Id)
                                    {
                                        // A type change that Revit rejects leaves the tag in place
                                        // with its default type and becomes a warning rather than
                                        // a failure.
                                        try { tag.ChangeTypeId(match.Id); }
                                        catch (Exception ex)
                                        {
                                            warnings.Add($"Tag {tag.Id.GetIdValue()} kept its default type — tag type " +
                                                         $"{match.Id.GetIdValue()} could not be applied: {ex.Message}.");
                                        }
                                    }
                                }

                                // Move only the tag head, away from its element: IndependentTag.Create
                                // has no head-position argument, so set TagHeadPosition after creation.
                                if (headOffset != null)
                                {
                                    // The offset is measured in view coordinates from the tag
                                    // point: X along RightDirection, Y along UpDirection. For
                                    // example, headOffset {x: 2, y: 1} in a plan puts the head 2
                                    // units right of and 1 unit above the point.
                                    XYZ newHead = tagPoint + view.RightDirection * headOffset.X
                                        + view.UpDirection * headOffset.Y;
                                    try
                                    {
                                        // Tags of any other class keep their head where it was and
                                        // produce no warning.
                                        if (tag is IndependentTag indep) indep.TagHeadPosition = newHead;
                                        else if (tag is SpatialElementTag spTag) spTag.TagHeadPosition = newHead;
                                    }
                                    catch (Exception ex)
                                    {
                                        warnings.Add($"Tag {tag.Id.GetIdValue()}: Revit refused the head position from " +
                                                     $"headOffset ({ex.Message}); the tag stays at the element.");
                                    }
                                }

                                createdTags.Add(tag);
                                created.Add((e, tag));
                                taggedCount++;
                                // Rows stop at maxResults, but every tag still enters createdTags
                                // and created, so the counts and warnings cover all of them.
                                if (tagRows.Count < maxResults)
                                    tagRows.Add(new JObject
                                    {
                                        ["elementId"] = id.GetIdValue(),
                                        ["tagId"] = tag.Id.GetIdValue(),
                                        ["tagTypeId"] = tag.GetTypeId().GetIdValue(),
                                        ["location"] = TransformHelpers.Pt(tagPoint)
                                    });
                            }

                            // Settle: tag positions and view visibility read stale until a regenerate.
                            doc.Regenerate();
                            // A fresh set is read because the set taken before creation cannot
                            // contain the new tags' ids.
                            HashSet<ElementId> shownNow = AnnotationShared.ElementsShownIn(doc, view);
                            notShown.AddRange(createdTags.Where(c => !shownNow.Contains(c.Id)));
                            var notShownIds = new HashSet<long>(notShown.Select(c => c.Id.GetIdValue()));
                            foreach (Element tag in createdTags)
                            {
                                // Blank-text detection runs on every created tag, not only on
                                // those kept in tagRows, so noValueTagCount is complete.
                                string txt = TextSearchShared.TextOf(tag);
                                if (IsBlankTagText(txt)) noValue.Add((tag, txt));
                            }
                            var noValueIds = new HashSet<long>(noValue.Select(b => b.Tag.Id.GetIdValue()));
                            // Join each row to its placed tag: head position, shown flag, missing value.
                            foreach (JObject row in tagRows.OfType<JObject>())
                            {
                                Element tagEl = doc.GetElement(row.Value<long>("tagId").MakeElementId());
                                XYZ head = null;
                                // A failing head-position read is swallowed, and the row then
                                // simply has no headPosition key.
                                try
                                {
                                    if (tagEl is IndependentTag it) head = it.TagHeadPosition;
                                    else if (tagEl is SpatialElementTag st) head = st.TagHeadPosition;
                                }
                                catch { }
                                if (head != null) row["headPosition"] = TransformHelpers.Pt(head);
                                if (notShownIds.Contains(row.Value<long>("tagId")))
                                    row["shown"] = false;
                                if (noValueIds.Contains(row.Value<long>("tagId")))
                                {
                                    // The text is stored only for blank tags, so the caller can
                                    // see whether the tag drew nothing or a '?'.
                                    row["tagText"] = TextSearchShared.TextOf(tagEl) ?? "";
                                    row["noValue"] = true;
                                }
                            }
                            // The transaction is committed only after every row has been filled
                            // from the regenerated document, so all reads above see the new tags.
                            scope.Commit(tx, "Tag elements");
                        }
                        // Assimilate merges the group's transaction into a single undo step.
                        mcpTxGroup.Assimilate();
                    }
                    catch (McpException)
                    {
                        // An McpException keeps its own code, message and data, but the group is
                        // still rolled back first.
                        try { mcpTxGroup.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, such as one from Regenerate or the commit, undoes
                        // every tag and is reported as a generic RevitApiFailed error; per-element
                        // creation failures never get here because the loop catches them.
                        try { mcpTxGroup.RollBack(); } catch { }
                        throw new McpException(-32000,
                            $"Tagging failed; no tags were created (rolled back): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // Reported after the transaction committed.
                foreach (var f in failed)
                    warnings.Add($"Could not tag {f.Value.Count} element(s) ({f.Key}) — ids " +
                        $"{string.Join(", ", f.Value.Take(10))}{(f.Value.Count > 10 ? ", …" : "")}. " +
                        "The category may have no loaded tag family: load one (list_family_symbols with a tag category such as OST_PipeTags finds loaded ones).");
                // The failure warnings above list at most 10 ids each; missing-type warnings
                // report only a count per tag category.
                foreach (var f in missingType)
                    warnings.Add($"{f.Value} {f.Key} kept the default type: no tagTypeIds entry is a {f.Key} type.");

                List<Category> hiddenCategories = null;
                // hiddenCategories stays null unless some new tag is not shown; the
                // notShownTagCount block below checks the same condition before reading it.
                if (notShown.Count > 0)
                {
                    hiddenCategories = AnnotationShared.HiddenCategoriesOf(doc, view, notShown);
                    warnings.Add($"{notShown.Count} of the {createdTags.Count} new tags are NOT SHOWN in view '{view.Name}' (shown:false in tags). " +
                        (hiddenCategories.Count > 0
                            ? $"The view hides {string.Join(", ", hiddenCategories.Select(c => c.Name))}: show {(hiddenCategories.Count == 1 ? "it" : "them")} with " +
                              $"edit_views op graphics showCategories {AnnotationShared.CategoryKeys(hiddenCategories)}{AnnotationShared.TemplateNote(doc, view)}."
                            : "A view filter, the view template or the crop region hides them.") +
                        " The tags exist and appear once the view shows them.");
                }
                if (hiddenCategoriesNow.Count > 0)
                {
                    var hiddenCatIds = new HashSet<long>(hiddenCategoriesNow.Select(c => c.Id.GetIdValue()));
                    // The hidden elements are split by whether their category is among the hidden
                    // ones; e.g. 7 hidden ids, 5 of them in a hidden category, give 5 in the main
                    // sentence and 2 reported as hidden some other way.
                    int inHiddenCategory = hiddenInView.Count(i =>
                    {
                        Category cat = doc.GetElement(i.MakeElementId())?.Category;
                        return cat != null && hiddenCatIds.Contains(cat.Id.GetIdValue());
                    });
                    int hiddenOtherwise = hiddenInView.Count - inHiddenCategory;
                    warnings.Add($"{inHiddenCategory} element(s) were not tagged because the view hides {string.Join(", ", hiddenCategoriesNow.Select(c => c.Name))} " +
                        $"(notVisibleElementIds); edit_views op graphics showCategories {AnnotationShared.CategoryKeys(hiddenCategoriesNow)}{AnnotationShared.TemplateNote(doc, view)} shows them." +
                        (hiddenOtherwise > 0
                            ? $" {hiddenOtherwise} more in notVisibleElementIds are hidden some other way (crop region, view range or a filter)."
                            : ""));
                }
                // The ids in this warning are capped at 10, while the per-category counts cover
                // every blank tag.
                if (noValue.Count > 0)
                    warnings.Add($"{noValue.Count} of the {createdTags.Count} new tags show NO VALUE " +
                        $"({string.Join(", ", noValue.GroupBy(b => b.Tag.Category?.Name ?? "tag").Select(g2 => $"{g2.Count()} {g2.Key}"))}; " +
                        $"noValue:true in tags, ids {string.Join(", ", noValue.Take(10).Select(b => b.Tag.Id.GetIdValue()))}" +
                        $"{(noValue.Count > 10 ? ", …" : "")}): Revit draws \"?\" (or nothing) where a label's parameter is empty for that element. " +
                        "Check the parameter on the tagged element with get_element_data. A size label on a pipe or duct seen end-on in a section or elevation can read \"?\" there while it reads in plan; tag it in a plan, use another tag type (tagTypeIds), or delete these (delete_elements) and use text.");
                // The size-unit check receives the element and tag pairs; a null return means
                // there is nothing to report.
                string unitWarn = SizeUnitCheck.Warning(doc, created);
                if (unitWarn != null) warnings.Add(unitWarn);

                JObject result = new JObject
                {
                    ["viewId"] = view.Id.GetIdValue(),
                    ["viewName"] = view.Name,
                    ["requestedCount"] = hasIds ? requestedIds.Count : elementIds.Count,
                    ["taggedCount"] = taggedCount,
                    ["tags"] = tagRows,   // elementId -> tagId: localize a Revit error to the elements it tagged
                    ["alreadyTaggedCount"] = skippedTagged.Count,
                    ["alreadyTaggedElementIds"] = TransformHelpers.ToArray(skippedTagged.Take(100).ToList()),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                    ["notVisibleElementIds"] = TransformHelpers.ToArray(hiddenInView),
                    ["warnings"] = new JArray(warnings.Select(w => (JToken)w))
                };
                // The optional counters are added only when non-zero, so an absent key means none
                // of that kind occurred.
                if (skippedShort > 0) result["skippedShorterThanMinLength"] = skippedShort;
                // Elements of the category contributed only by the underlay were not tagged
                // (Revit shows them dimmed, but they belong to another level).
                if (underlaySkipped > 0) result["skippedUnderlayCount"] = underlaySkipped;
                if (noValue.Count > 0) result["noValueTagCount"] = noValue.Count;
                if (notShown.Count > 0)
                {
                    result["notShownTagCount"] = notShown.Count;
                    result["hiddenTagCategories"] = new JArray(hiddenCategories.Select(c => (JToken)ViewFilterShared.CategoryKey(c)));
                }
                // Truncation is judged by comparing taggedCount with the number of rows kept under
                // maxResults.
                ArgParse.AttachTruncation(result, taggedCount, tagRows.Count,
                    "Every tag was still placed; only the list is shortened.");
                // The scope's warnings are attached to the result here, after the scope itself has
                // been disposed.
                scope.AttachWarnings(result);
                return result;
            });
        }

        /// <summary>True when a placed tag's text is empty or the graphical "?" standing in for a
        /// missing parameter value (Revit draws either where the value is "").</summary>
        internal static bool IsBlankTagText(string text)
        {
            // A null text is not counted as blank, so a tag whose text could not be read is never
            // flagged as showing no value.
            if (text == null) return false;
            // Text made only of whitespace counts as blank.
            if (text.Trim().Length == 0) return true;
            // Otherwise the text is blank when any whitespace-separated word is exactly "?": 'DN
            // ?' is blank, but 'DN?' is not.
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                       .Any(p => p == "?");
        }
    }
}
