/*
 * Turns JSON verb arguments into edits of a Revit document: setting a parameter, deleting an
 * element, building a box-shaped DirectShape, or placing a family instance. Each handler checks
 * its arguments and looks up its targets first, so bad input returns an error object before any
 * transaction opens. It then makes its change inside one Transaction. It commits on success and
 * rolls back when Revit refuses the change or throws, so the caller gets an error object and no
 * partial edit. Success results carry "ok" true plus ids converted through RevitReaders.Eid. The
 * Map dictionary at the end links each verb name to its handler, so a dispatcher needs only the
 * name, the document and the arguments.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace SELTERO.Addin.Services;

/// <summary>
/// Revit-mutating verbs. Every element change runs inside a Transaction — Revit
/// rejects modifications outside one. A failure rolls back (no partial edit)
/// and returns an error instead of throwing.
/// </summary>
public static class RevitWriters
{
    /// <summary>
    /// Modify ONE named parameter on one element. Dispatches on StorageType
    /// (String / Integer / Double / ElementId).
    /// </summary>
    public static JsonObject SetParameter(Document doc, JsonObject args)
    {
        // An absent element_id becomes -1 and goes through the same GetElement lookup, so the
        // element-not-found branch handles it as well.
        long eid = JsonUtil.Int(args, "element_id", -1L);
        string paramName = JsonUtil.Str(args, "parameter_name", "");

        Element el = doc.GetElement(RevitReaders.ElemId(eid));
        if (el is null)
            return JsonUtil.Err("Element not found");

        // If LookupParameter finds nothing, the loop compares each parameter's Definition name and
        // keeps the first exact match; Definition may be null, hence the null-conditional.
        Parameter param = el.LookupParameter(paramName);
        if (param is null) // fall back to a name scan
        {
            foreach (Parameter p in el.Parameters)
            {
                if (p.Definition?.Name == paramName) { param = p; break; }
            }
        }
        if (param is null)
            return JsonUtil.Err("Parameter not found: " + paramName);
        // All rejections so far happen before the transaction exists, so they leave nothing to
        // roll back.
        if (param.IsReadOnly)
            return JsonUtil.Err("Parameter is read-only: " + paramName);

        using var t = new Transaction(doc, $"SELTERO: set \"{paramName}\"");
        t.Start();
        try
        {
            bool ok;
            // The JSON value is read in whatever shape the parameter's storage type needs, so one
            // "value" key serves text, integer, double and element-id parameters.
            switch (param.StorageType)
            {
                case StorageType.String:
                    ok = param.Set(JsonUtil.Str(args, "value", "") ?? "");
                    break;
                case StorageType.Integer:
                    ok = param.Set((int)JsonUtil.Int(args, "value", 0L));
                    break;
                case StorageType.Double:
                {
                    // value may be a float OR a display string like "500 mm"
                    ok = false;
                    // SetValueString parses a display string in the document's units, such as "500
                    // mm"; if it throws or returns false, a plain number from the same key is
                    // passed to Set, which stores it as the raw internal value.
                    string raw = JsonUtil.Str(args, "value", "");
                    try { ok = param.SetValueString(raw); } catch { ok = false; }
                    if (!ok && JsonUtil.TryDouble(args, "value", out double d))
                        ok = param.Set(d);
                    break;
                }
                case StorageType.ElementId:
                    // An element-id parameter takes the value as a numeric id; a missing value
                    // becomes -1.
                    ok = param.Set(RevitReaders.ElemId(JsonUtil.Int(args, "value", -1L)));
                    break;
                // The transaction is already open, so even an unsupported type must roll back
                // before returning.
                default:
                    t.RollBack();
                    return JsonUtil.Err("Unsupported storage type: " + param.StorageType);
            }
            // Set and SetValueString report refusal by returning false rather than throwing, so
            // this check is what turns a refused value into a rollback.
            if (!ok)
            {
                t.RollBack();
                return JsonUtil.Err("Revit rejected the value for " + paramName);
            }
            t.Commit();
        }
        catch (Exception ex)
        {
            // RollBack is only legal on a transaction that started and has not ended, because the
            // exception may come after Commit or RollBack already closed it.
            if (t.HasStarted() && !t.HasEnded())
                t.RollBack();
            return JsonUtil.Err("set failed: " + ex.Message);
        }

        var result = new JsonObject
        {
            ["ok"] = true,
            ["element_id"] = eid,
            ["parameter"] = paramName,
        };
        // The value is deep-cloned because a JsonNode can belong to only one parent; adding the
        // node still held by args would throw.
        if (args.TryGetPropertyValue("value", out JsonNode? v) && v is not null)
            result["value"] = v.DeepClone();
        return result;
    }

    /// <summary>
    /// Delete an element through the Revit API. Returns every element id the
    /// command removed — the element plus anything hosted on it (hosted elements
    /// cascade).
    /// </summary>
    public static JsonObject DeleteElement(Document doc, JsonObject args)
    {
        long eid = JsonUtil.Int(args, "element_id", -1L);
        if (doc.GetElement(RevitReaders.ElemId(eid)) is null)
            return JsonUtil.Err("Element not found");

        ICollection<ElementId>? deleted;
        using (var t = new Transaction(doc, "SELTERO: delete element"))
        {
            t.Start();
            try
            {
                // Delete returns the ids of everything it removed, so the result can list more ids
                // than the one requested.
                deleted = doc.Delete(RevitReaders.ElemId(eid));
                t.Commit();
            }
            catch (Exception ex)
            {
                if (t.HasStarted() && !t.HasEnded())
                    t.RollBack();
                return JsonUtil.Err("delete failed: " + ex.Message);
            }
        }

        // A null result from Delete yields an empty array and a deleted_count of 0.
        var arr = new JsonArray();
        if (deleted is not null)
            foreach (var id in deleted)
                arr.Add(RevitReaders.Eid(id));

        return new JsonObject
        {
            ["ok"] = true,
            ["deleted_count"] = arr.Count,
            ["deleted_ids"] = arr,
        };
    }

    // -- create_box -----------------------------------------------------------

    private static readonly Dictionary<string, double> UnitToFt =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "ft", 1.0 }, { "feet", 1.0 }, { "foot", 1.0 },
            { "m", 3.280839895013123 }, { "meter", 3.280839895013123 },
            { "meters", 3.280839895013123 }, { "metre", 3.280839895013123 },
            { "metres", 3.280839895013123 },
            { "mm", 0.0032808398950131 }, { "millimeter", 0.0032808398950131 },
            { "millimeters", 0.0032808398950131 },
        };

    /// <summary>
    /// Maps the labels callers may pass as "category" to BuiltInCategory values; only labels with a
    /// candidate that parsed are present.
    /// </summary>
    private static readonly Dictionary<string, BuiltInCategory> BoxCategories =
        BuildBoxCategories();

    private static Dictionary<string, BuiltInCategory> BuildBoxCategories()
    {
        var cats = new Dictionary<string, BuiltInCategory>();
        (string catLabel, string[] builtInCandidates)[] candidates =
        {
            ("Generic Models", new[] { "OST_GenericModel" }),
            ("Mechanical Equipment", new[] { "OST_MechanicalEquipment" }),
            ("Specialty Equipment", new[] { "OST_SpecialityEquipment", "OST_SpecialtyEquipment" }),
            ("Furniture", new[] { "OST_Furniture" }),
            ("Mass", new[] { "OST_Mass" }),
        };
        // For each label, candidate enum names are tried in order and the first one Enum.TryParse
        // accepts wins. A label with no accepted candidate is left out, so CreateBox rejects it
        // and leaves it out of the hint list.
        foreach (var (catLabel, builtInCandidates) in candidates)
        {
            foreach (var n in builtInCandidates)
            {
                if (Enum.TryParse<BuiltInCategory>(n, out var bic))
                {
                    cats[catLabel] = bic;
                    break;
                }
            }
        }
        return cats;
    }

    /// <summary>
    /// Create a parametric box — a DirectShape solid in the requested category.
    /// </summary>
    public static JsonObject CreateBox(Document doc, JsonObject args)
    {
        double length, width, height;
        // The OR chain stops at the first missing or non-numeric size, and all three must be
        // present.
        if (!JsonUtil.TryDouble(args, "length", out length) ||
            !JsonUtil.TryDouble(args, "width", out width) ||
            !JsonUtil.TryDouble(args, "height", out height))
            return JsonUtil.Err("length, width, height are required numbers.");
        if (length <= 0 || width <= 0 || height <= 0)
            return JsonUtil.Err("length, width, height must be positive.");

        // Unit lookup ignores case, so "MM" works. Example: length 500 with units "mm" becomes 500
        // × 0.0032808398950131 ≈ 1.6404 ft.
        string units = JsonUtil.Str(args, "units", "ft") ?? "ft";
        if (!UnitToFt.TryGetValue(units, out double f))
            return JsonUtil.Err($"Unknown units '{units}'. Use ft, m, or mm.");

        length *= f; width *= f; height *= f;
        // The position uses the same unit factor as the size, so x, y and z are read in the
        // caller's units and converted to feet.
        double x = JsonUtil.Double(args, "x", 0.0) * f;
        double y = JsonUtil.Double(args, "y", 0.0) * f;
        double z = JsonUtil.Double(args, "z", 0.0) * f;

        string catName = JsonUtil.Str(args, "category", "Generic Models") ?? "Generic Models";
        // Unlike the unit table, this dictionary uses the default case-sensitive comparer, so the
        // label must match exactly. The error lists the accepted labels sorted.
        if (!BoxCategories.TryGetValue(catName, out var category))
            return JsonUtil.Err(
                $"Unsupported category '{catName}'. Use one of: " +
                string.Join(", ", BoxCategories.Keys.OrderBy(k => k)) + ".");

        // The base rectangle is centred on (x, y) at elevation z. Example: length 10 and width 4
        // at the origin give corners (-5,-2), (5,-2), (5,2), (-5,2).
        double hx = length / 2.0, hy = width / 2.0;
        var corners = new[]
        {
            new XYZ(x - hx, y - hy, z),
            new XYZ(x + hx, y - hy, z),
            new XYZ(x + hx, y + hy, z),
            new XYZ(x - hx, y + hy, z),
        };

        string comment = JsonUtil.Str(args, "comment", "") ?? "";

        ElementId shapeId;
        using (var t = new Transaction(doc, "SELTERO: create box"))
        {
            t.Start();
            try
            {
                var loop = new CurveLoop();
                // The (i + 1) % 4 wraps the last edge from corner 3 back to corner 0, giving the
                // closed loop the extrusion needs.
                for (int i = 0; i < 4; i++)
                    loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                // The profile is pushed up along +Z by height, so the box spans z to z + height; z
                // is the bottom face, not the vertical centre.
                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, XYZ.BasisZ, height);
                var ds = DirectShape.CreateElement(doc, new ElementId(category));
                ds.SetShape(new List<GeometryObject> { solid });
                // Writing the comment is best-effort: a missing, read-only or throwing comment
                // parameter is skipped without aborting the box.
                if (!string.IsNullOrEmpty(comment))
                {
                    try
                    {
                        var p = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (p != null && !p.IsReadOnly)
                            p.Set(comment);
                    }
                    catch { /* comment param is optional */ }
                }
                shapeId = ds.Id;
                t.Commit();
            }
            catch (Exception ex)
            {
                if (t.HasStarted() && !t.HasEnded())
                    t.RollBack();
                return JsonUtil.Err("create_box failed: " + ex.Message);
            }
        }

        // Sizes and centre are reported in feet after conversion and rounded to four places; the
        // third centre value is the base elevation z.
        return new JsonObject
        {
            ["ok"] = true,
            ["element_id"] = RevitReaders.Eid(shapeId),
            ["category"] = catName,
            ["size_ft"] = new JsonArray(Math.Round(length, 4), Math.Round(width, 4), Math.Round(height, 4)),
            ["center_ft"] = new JsonArray(Math.Round(x, 4), Math.Round(y, 4), Math.Round(z, 4)),
            ["comment"] = comment,
        };
    }

    /// <summary>
    /// A type_id that resolves to a FamilySymbol wins; otherwise the search falls back to
    /// type_name. "Family: Type" splits on the first colon with both parts trimmed, so "Desk:
    /// Large" matches type "Large" only in family "Desk". Without a colon, the first symbol with
    /// that type name in any family is returned. Symbols whose names throw are skipped.
    /// </summary>
    private static FamilySymbol? FindSymbol(Document doc, JsonObject args)
    {
        if (JsonUtil.TryInt(args, "type_id", out long tid))
        {
            if (doc.GetElement(RevitReaders.ElemId(tid)) is FamilySymbol byId)
                return byId;
        }
        string typeName = JsonUtil.Str(args, "type_name", "") ?? "";
        if (!string.IsNullOrEmpty(typeName))
        {
            string? fam = null;
            if (typeName.Contains(':'))
            {
                var parts = typeName.Split(new[] { ':' }, 2);
                fam = parts[0].Trim();
                typeName = parts[1].Trim();
            }
            foreach (FamilySymbol s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
            {
                try
                {
                    if (RevitReaders.ElemName(s) == typeName)
                    {
                        if (string.IsNullOrEmpty(fam) || RevitReaders.FamilyName(s) == fam)
                            return s;
                    }
                }
                catch { /* skip */ }
            }
        }
        return null;
    }

    /// <summary>
    /// Only the exact category names "Structural Columns" and "Structural Framing" get a structural
    /// role. Any other name, or an error reading the category, gives NonStructural.
    /// </summary>
    private static StructuralType StructuralTypeFor(FamilySymbol sym)
    {
        string cat = "";
        try { cat = sym.Category?.Name ?? ""; } catch { }
        if (cat == "Structural Columns") return StructuralType.Column;
        if (cat == "Structural Framing") return StructuralType.Beam;
        return StructuralType.NonStructural;
    }

    /// <summary>
    /// Instantiate a loaded family type in the model, activating it if needed.
    /// Picks the structural column/beam role from the family's category.
    /// </summary>
    public static JsonObject PlaceFamily(Document doc, JsonObject args)
    {
        FamilySymbol? sym = FindSymbol(doc, args);
        if (sym is null)
            return JsonUtil.Err("Family type not found; use list_family_types to get a valid type_id.");

        string label = RevitReaders.ElemName(sym);
        if (string.IsNullOrEmpty(label))
            label = "<symbol>";

        // The coordinates are used as given, in feet, with no units argument, unlike CreateBox.
        double x = JsonUtil.Double(args, "x", 0.0);
        double y = JsonUtil.Double(args, "y", 0.0);
        double z = JsonUtil.Double(args, "z", 0.0);

        // Levels sorted by elevation.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .ToList();

        Level? level = null;
        string levelName = JsonUtil.Str(args, "level_name", "") ?? "";
        // A named level must match exactly or the call fails. With no name, the lowest-elevation
        // level is used. A model without levels fails before any transaction opens.
        if (!string.IsNullOrEmpty(levelName))
        {
            level = levels.FirstOrDefault(l => l.Name == levelName);
            if (level is null)
                return JsonUtil.Err("Level not found: " + levelName);
        }
        else if (levels.Count > 0)
        {
            level = levels[0];
        }
        else
        {
            return JsonUtil.Err("No levels in model to host the instance.");
        }

        StructuralType st = StructuralTypeFor(sym);

        FamilyInstance inst;
        using (var t = new Transaction(doc, "SELTERO: place " + label))
        {
            t.Start();
            try
            {
                // Activate changes the document, so it runs inside the transaction, and Regenerate
                // applies the activation before the instance is created from the symbol.
                if (!sym.IsActive)
                {
                    sym.Activate();
                    doc.Regenerate();
                }
                // The instance is hosted on the chosen level with the role from StructuralTypeFor;
                // the point's z is passed through unchanged.
                inst = doc.Create.NewFamilyInstance(
                    new XYZ(x, y, z), sym, level, st);
                t.Commit();
            }
            catch (Exception ex)
            {
                if (t.HasStarted() && !t.HasEnded())
                    t.RollBack();
                return JsonUtil.Err("placement failed: " + ex.Message);
            }
        }

        // level is non-null here because every branch that left it null returned earlier, and
        // point_ft echoes the unrounded input coordinates.
        return new JsonObject
        {
            ["ok"] = true,
            ["element_id"] = RevitReaders.Eid(inst.Id),
            ["type"] = label,
            ["family"] = RevitReaders.FamilyName(sym),
            ["structural_type"] = st.ToString(),
            ["level"] = level.Name,
            ["point_ft"] = new JsonArray(x, y, z),
        };
    }

    // Maps verb name -> handler taking (Document, args).
    public static readonly Dictionary<string, Func<Document, JsonObject, JsonObject>> Map = new()
    {
        ["set_element_parameter"] = SetParameter,
        ["delete_element"]        = DeleteElement,
        ["create_box"]            = CreateBox,
        ["place_family"]          = PlaceFamily,
        ["run_revit_csharp"]      = RoslynRunner.Run,
    };
}
