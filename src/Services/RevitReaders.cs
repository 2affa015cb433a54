/*
 * Answers read-only queries about an open Revit document (model info, categories, elements,
 * parameters, framing and wall lengths, levels, family types) and returns each result as a
 * JsonObject, or as a JsonUtil.Err result when a required category or element is not found. Each
 * handler has the (Document, JsonObject) signature stored in the Map dictionary at the end, keyed
 * by tool name, so a caller looks up the name and invokes the handler. The handlers share the Eid,
 * ElemName and FindCategory helpers and the size constants but keep no mutable state between
 * calls. SummarizeIds is the exception: it is not in Map and returns plain text rather than JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using SELTERO.Addin;

namespace SELTERO.Addin.Services
{
    // Read-only query handlers.
    // Handlers take (Document doc, JsonObject args) and return a JsonObject result.
    public static class RevitReaders
    {
        /// <summary>
        /// Factor from Revit's internal length unit (feet) to metres; for example, 10 ft × 0.3048
        /// gives 3.048 m.
        /// </summary>
        private const double FtToM = 0.3048;
        /// <summary>
        /// Upper bound on the element rows listed by ElementsByCategory and on AllElements' sample;
        /// the reported counts still cover every collected element.
        /// </summary>
        private const int Cap = 200;
        /// <summary>
        /// SummarizeIds turns at most this many ids into rows; any further ids count toward the
        /// total but are not listed.
        /// </summary>
        private const int SelectionMax = 200;
        /// <summary>
        /// Only ids at index below this value also get their Comments and Mark values appended to
        /// their row in SummarizeIds.
        /// </summary>
        private const int SelectionDetailMax = 60;

        /// <summary>
        /// Builds an ElementId from the long ids used in the JSON; the value is cast to int, so
        /// only ids within int range convert to the same number.
        /// </summary>
        public static ElementId ElemId(long id) => new ElementId((int)id);

        /// <summary>
        /// Converts an id to a long, with -1 as the sentinel for a null id or for an IntegerValue
        /// read that throws.
        /// </summary>
        public static long Eid(ElementId id)
        {
            if (id == null) return -1;
            try { return id.IntegerValue; } catch { return -1; }
        }

        /// <summary>
        /// Returns "" rather than throwing, so a bad name never aborts a loop over elements;
        /// FramingLengths then replaces "" with "&lt;unknown&gt;".
        /// </summary>
        public static string ElemName(Element e)
        {
            try { return e.Name ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Does a linear scan comparing names exactly (case-sensitive) and returns the first match,
        /// or null when no category has that name.
        /// </summary>
        private static Category FindCategory(Document doc, string name)
        {
            foreach (Category c in doc.Settings.Categories)
                if (c.Name == name) return c;
            return null;
        }

        // Parameter value as a typed .NET value + storage-type name.
        private static object ParamValueTyped(Parameter p, out string storage)
        {
            // The storage name is set before the try block, so the caller always receives it even
            // when reading the value fails and "" is returned.
            storage = p.StorageType.ToString();
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger();
                    // Returns the raw double in internal units, with no unit conversion or
                    // rounding.
                    case StorageType.Double: return p.AsDouble();
                    // For ElementId storage, the display string from AsValueString is returned,
                    // not the numeric id.
                    case StorageType.ElementId: return p.AsValueString() ?? "";
                    default: return p.AsValueString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        public static JsonObject ModelInfo(Document doc, JsonObject args) => new JsonObject
        {
            ["title"] = doc.Title,
            ["path"] = doc.PathName,
            ["is_family"] = doc.IsFamilyDocument,
        };

        /// <summary>
        /// Returns every category in the document, sorted by name, ignoring args.
        /// </summary>
        public static JsonObject Categories(Document doc, JsonObject args)
        {
            var pairs = new List<(string Name, long Id)>();
            foreach (Category c in doc.Settings.Categories)
                pairs.Add((c.Name, Eid(c.Id)));
            // Ordinal comparison sorts by character code, so names beginning with an uppercase
            // letter come before those beginning with a lowercase letter.
            pairs.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            var arr = new JsonArray();
            foreach (var (Name, Id) in pairs)
                arr.Add(new JsonObject { ["name"] = Name, ["id"] = Id });
            return new JsonObject { ["categories"] = arr };
        }

        public static JsonObject ElementsByCategory(Document doc, JsonObject args)
        {
            // The fallback "" passed to JsonUtil.Str matches no category by name, which leads to
            // the not-found error below.
            string catName = JsonUtil.Str(args, "category", "");
            Category cat = FindCategory(doc, catName);
            if (cat == null) return JsonUtil.Err("Category not found: " + catName);

            FilteredElementCollector col = new FilteredElementCollector(doc)
                .WherePasses(new ElementCategoryFilter(cat.Id))
                .WhereElementIsNotElementType();
            // The count is taken from the whole collector before the capped loop, so with 350
            // matching elements "count" is 350 while "elements" holds 200.
            int count = col.GetElementCount();

            var arr = new JsonArray();
            foreach (Element e in col)
            {
                arr.Add(new JsonObject { ["id"] = Eid(e.Id), ["name"] = ElemName(e), ["category"] = catName });
                // The check runs after adding, so the array stops at exactly Cap entries.
                if (arr.Count >= Cap) break;
            }
            return new JsonObject { ["category"] = catName, ["count"] = count, ["elements"] = arr };
        }

        public static JsonObject ElementParameters(Document doc, JsonObject args)
        {
            // The -1 fallback reaches GetElement as ElementId(-1); a null result becomes the
            // "Element not found" error.
            long eid = JsonUtil.Int(args, "element_id", -1);
            Element el = doc.GetElement(ElemId(eid));
            if (el == null) return JsonUtil.Err("Element not found");

            var items = new List<JsonObject>();
            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    // Parameters without a value are left out rather than reported as empty.
                    if (!p.HasValue) continue;
                    object val = ParamValueTyped(p, out string stype);
                    JsonNode jv;
                    // The switch matches the enum name produced by ParamValueTyped; if that method
                    // returned "" for an Integer or Double, the cast here throws and the catch
                    // below drops the parameter.
                    switch (stype)
                    {
                        case "String": jv = JsonValue.Create((string)val); break;
                        case "Integer": jv = JsonValue.Create((int)val); break;
                        case "Double": jv = JsonValue.Create((double)val); break;
                        default: jv = JsonValue.Create(val?.ToString() ?? ""); break;
                    }
                    items.Add(new JsonObject
                    {
                        ["name"] = p.Definition?.Name ?? "",
                        ["value"] = jv,
                        ["type"] = stype,
                    });
                }
                catch
                {
                    // skip individual param failures
                }
            }
            // Sort by name ordinal.
            items.Sort((a, b) =>
                string.CompareOrdinal(a["name"]?.GetValue<string>() ?? "", b["name"]?.GetValue<string>() ?? ""));
            // The rows are sorted in the List and only then copied into the JsonArray, so the
            // output follows the ordinal order of parameter names.
            var arr = new JsonArray();
            foreach (JsonObject o in items) arr.Add(o);
            // element_id echoes the requested id as given, including -1 when none was supplied.
            return new JsonObject { ["element_id"] = eid, ["parameters"] = arr };
        }

        public static JsonObject FramingLengths(Document doc, JsonObject args)
        {
            // Looks up the category by its exact name "Structural Framing"; a document without it
            // gets an error instead of zero counts.
            Category cat = FindCategory(doc, "Structural Framing");
            if (cat == null) return JsonUtil.Err("No Structural Framing category found");

            FilteredElementCollector framingCol = new FilteredElementCollector(doc)
                .WherePasses(new ElementCategoryFilter(cat.Id))
                .WhereElementIsNotElementType();

            int framingCount = 0;
            int measured = 0;
            double total = 0.0;
            var unmeasured = new Dictionary<string, int>();

            foreach (Element e in framingCol)
            {
                framingCount++;
                double? length = null;
                try
                {
                    // The CURVE_ELEM_LENGTH parameter is tried first; the location curve below is
                    // used only when that parameter is missing, empty or throws.
                    Parameter lp = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (lp != null && lp.HasValue) length = lp.AsDouble();
                }
                catch { }

                if (length == null)
                {
                    try
                    {
                        if (e.Location is LocationCurve lc) length = lc.Curve.Length;
                    }
                    catch { }
                }

                // A length of zero or below counts as unmeasured, exactly like a missing one, so
                // measured + unmeasured always equals framingCount.
                if (length != null && length.Value > 0)
                {
                    measured++;
                    total += length.Value;
                }
                else
                {
                    string name = ElemName(e);
                    if (name == "") name = "<unknown>";
                    // Unmeasured elements are tallied by name; for example, three unnamed beams
                    // give one "<unknown>" entry with count 3.
                    unmeasured[name] = unmeasured.TryGetValue(name, out int c) ? c + 1 : 1;
                }
            }

            var unmeasuredList = new JsonArray();
            // Groups are listed from the largest count down.
            foreach (var kv in unmeasured.OrderByDescending(k => k.Value))
                unmeasuredList.Add(new JsonObject { ["name"] = kv.Key, ["count"] = kv.Value });

            // Totals rounded to 3 decimals, in feet and metres.
            return new JsonObject
            {
                ["framing_count"] = framingCount,
                ["measured_count"] = measured,
                ["unmeasured_count"] = framingCount - measured,
                ["total_length_ft"] = Math.Round(total, 3),
                ["total_length_m"] = Math.Round(total * FtToM, 3),
                ["unmeasured_by_type"] = unmeasuredList,
            };
        }

        /// <summary>
        /// Unlike FramingLengths, each wall's metre length is rounded before it is added, and the
        /// foot total is derived back from the rounded metre total.
        /// </summary>
        public static JsonObject WallLengths(Document doc, JsonObject args)
        {
            Category cat = FindCategory(doc, "Walls");
            if (cat == null) return JsonUtil.Err("No Walls category found");

            FilteredElementCollector wallsCol = new FilteredElementCollector(doc)
                .WherePasses(new ElementCategoryFilter(cat.Id))
                .WhereElementIsNotElementType();

            var wallList = new JsonArray();
            double totalLength = 0.0;

            foreach (Element e in wallsCol)
            {
                try
                {
                    Parameter lp = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    // A wall without the length parameter still gets a row, with null lengths, and
                    // adds nothing to the total.
                    double? lenFt = lp?.AsDouble();
                    // Worked example: 10.0 ft × 0.3048 rounds to 3.048 m.
                    double? lenM = lenFt != null ? Math.Round(lenFt.Value * FtToM, 3) : null;

                    // The total sums the rounded per-wall metre values, not the raw feet.
                    if (lenM != null) totalLength += lenM.Value;

                    wallList.Add(new JsonObject
                    {
                        ["id"] = Eid(e.Id),
                        ["name"] = ElemName(e),
                        ["length_ft"] = lenFt != null ? JsonValue.Create(Math.Round(lenFt.Value, 4)) : null,
                        ["length_m"] = lenM != null ? JsonValue.Create(lenM.Value) : null,
                    });
                }
                catch
                {
                    // skip
                }
            }

            // Worked example: walls of 3.048 m and 1.524 m total 4.572 m, and 4.572 / 0.3048 gives
            // 15.0 ft.
            totalLength = Math.Round(totalLength, 3);
            return new JsonObject
            {
                ["wall_count"] = wallList.Count,
                ["total_length_m"] = totalLength,
                ["total_length_ft"] = totalLength != 0 ? Math.Round(totalLength / FtToM, 3) : 0.0,
                ["walls"] = wallList,
            };
        }

        /// <summary>
        /// Every non-type element in the document is counted in "total", but only those with a
        /// non-empty category name are tallied and sampled.
        /// </summary>
        public static JsonObject AllElements(Document doc, JsonObject args)
        {
            FilteredElementCollector col = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            int total = 0;
            int categorized = 0;
            var byCat = new Dictionary<string, int>();
            var sample = new JsonArray();

            foreach (Element e in col)
            {
                total++;
                string catName = null;
                try { catName = e.Category?.Name; } catch { }
                // Elements without a category, or whose category cannot be read, are counted in
                // total but skipped from here on, so total minus categorized_count gives their
                // number.
                if (string.IsNullOrEmpty(catName)) continue;

                categorized++;
                byCat[catName] = byCat.TryGetValue(catName, out int c) ? c + 1 : 1;
                // The sample keeps the first Cap categorized elements in collector order; the
                // by-category counts are not capped.
                if (sample.Count < Cap)
                    sample.Add(new JsonObject { ["id"] = Eid(e.Id), ["name"] = ElemName(e), ["category"] = catName });
            }

            var byCatList = new JsonArray();
            foreach (var kv in byCat.OrderByDescending(kv => kv.Value))
                byCatList.Add(new JsonObject { ["category"] = kv.Key, ["count"] = kv.Value });

            return new JsonObject
            {
                ["total"] = total,
                ["categorized_count"] = categorized,
                ["by_category"] = byCatList,
                ["sample"] = sample,
            };
        }

        public static JsonObject Levels(Document doc, JsonObject args)
        {
            // Unlike the category handlers, this one collects Level instances by class, so it
            // needs no category lookup.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>();
            var pairs = new List<(long Id, string Name, double Elev)>();
            foreach (Level l in levels)
            {
                // Elevation is rounded to four decimals in internal units (reported as feet); a
                // level that throws is left out.
                try { pairs.Add((Eid(l.Id), l.Name, Math.Round(l.Elevation, 4))); }
                catch { }
            }
            // Levels are ordered from lowest to highest elevation.
            pairs.Sort((a, b) => a.Elev.CompareTo(b.Elev));

            var arr = new JsonArray();
            foreach (var (Id, Name, Elev) in pairs)
                arr.Add(new JsonObject { ["id"] = Id, ["name"] = Name, ["elevation_ft"] = Elev });
            return new JsonObject { ["levels"] = arr };
        }

        /// <summary>
        /// Uses FamilyName first; if that throws, falls back to the name of the Family element, and
        /// finally to "".
        /// </summary>
        public static string FamilyName(FamilySymbol sym)
        {
            try { return sym.FamilyName ?? ""; }
            catch
            {
                try { return sym.Family != null ? ElemName(sym.Family) : ""; }
                catch { return ""; }
            }
        }

        public static JsonObject FamilyTypes(Document doc, JsonObject args)
        {
            // An empty filter means every category; otherwise the category name must match
            // exactly.
            string catFilter = JsonUtil.Str(args, "category", "") ?? "";
            FilteredElementCollector col = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol));
            // raw_symbol_count counts every family symbol before filtering, while count covers
            // only the rows that pass the filter and read without error.
            int raw = col.GetElementCount();

            var arr = new JsonArray();
            var rows = new List<(string Cat, string Fam, string Name, long Id, bool Active)>();
            foreach (FamilySymbol sym in col)
            {
                try
                {
                    string cat = sym.Category?.Name ?? "";
                    if (!string.IsNullOrEmpty(catFilter) && cat != catFilter) continue;
                    rows.Add((cat, FamilyName(sym), ElemName(sym), Eid(sym.Id), sym.IsActive));
                }
                catch { }
            }
            // Rows are sorted by category, then family, then type name, each compared ordinally.
            rows.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Cat, b.Cat);
                if (c != 0) return c;
                c = string.CompareOrdinal(a.Fam, b.Fam);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });

            foreach (var (Cat, Fam, Name, Id, Active) in rows)
                arr.Add(new JsonObject
                {
                    ["id"] = Id, ["family"] = Fam, ["type"] = Name, ["category"] = Cat, ["is_active"] = Active,
                });
            return new JsonObject { ["raw_symbol_count"] = raw, ["count"] = arr.Count, ["family_types"] = arr };
        }

        // Plain-text summary of the given element ids.
        public static string SummarizeIds(Document doc, IList<ElementId> ids, out int count)
        {
            // count reports every supplied id, including ids beyond SelectionMax and ids with no
            // element; null or empty input returns null rather than text.
            count = ids != null ? ids.Count : 0;
            if (count == 0) return null;

            var rows = new List<string>();
            var byCat = new Dictionary<string, int>();
            // Only the first SelectionMax indices are read; for example, 250 ids produce at most
            // 200 rows and the note "250 total, showing first 200".
            for (int i = 0; i < ids.Count && i < SelectionMax; i++)
            {
                Element el = doc.GetElement(ids[i]);
                // Ids with no element are skipped, so they add neither a row nor a category count.
                if (el == null) continue;

                string catName = "<none>";
                try { if (el.Category != null) catName = el.Category.Name; }
                catch { }
                byCat[catName] = byCat.TryGetValue(catName, out int c) ? c + 1 : 1;

                string row = string.Format("{0} | {1} | {2}", Eid(el.Id), catName, ElemName(el));
                // The detail limit applies to the list index, not to the number of rows, so
                // skipped ids still use up detail slots.
                if (i < SelectionDetailMax)
                {
                    var extras = new List<string>();
                    foreach (string pname in new[] { "Comments", "Mark" })
                    {
                        try
                        {
                            Parameter p = el.LookupParameter(pname);
                            if (p != null && p.HasValue)
                            {
                                // String parameters are read as stored, other types as their
                                // display string; empty values are left out.
                                string v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                                if (!string.IsNullOrEmpty(v)) extras.Add(pname + "=" + v);
                            }
                        }
                        catch { }
                    }
                    if (extras.Count > 0)
                        row = row + "  (" + string.Join(", ", extras) + ")";
                }
                rows.Add(row);
            }

            // Categories are listed alphabetically with their counts, for example "Doors: 2,
            // Walls: 5".
            string catSummary = string.Join(", ",
                byCat.OrderBy(k => k.Key).Select(k => k.Key + ": " + k.Value));
            string shownNote = count > SelectionMax ? string.Format(", showing first {0}", SelectionMax) : "";

            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Selected elements from the open Revit model ({0} total{1}).", count, shownNote));
            sb.AppendLine("By category: " + catSummary);
            sb.AppendLine("Columns: Id | Category | Name (Comments/Mark shown where set).");
            // Points the reader to the get_element_parameters entry in Map for the full parameters
            // of a listed element.
            sb.AppendLine("Call get_element_parameters(<id>) for the full parameters of any element.");
            sb.AppendLine();
            foreach (string row in rows)
                sb.AppendLine(row);
            return sb.ToString();
        }

        // Read-tool dispatch map.
        public static readonly Dictionary<string, Func<Document, JsonObject, JsonObject>> Map =
            new Dictionary<string, Func<Document, JsonObject, JsonObject>>
            {
                { "get_model_info", ModelInfo },
                { "get_categories", Categories },
                { "get_elements_by_category", ElementsByCategory },
                { "get_element_parameters", ElementParameters },
                { "get_framing_lengths", FramingLengths },
                { "get_wall_lengths", WallLengths },
                { "get_all_elements", AllElements },
                { "list_levels", Levels },
                { "list_family_types", FamilyTypes },
            };
    }
}
