// Stand-in for Revit's file reading: builds the in-memory Document from a JSON model file
// (categories by name, levels, family symbols, elements with parameters and location curves).
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Read parses the whole file at once, then adds levels, family symbols and elements in that
    /// order, each under the id in its entry. An element's Symbol is set after the element is
    /// added, from doc.GetElement cast to FamilySymbol, so its symbol id must name an entry from
    /// family_symbols.
    /// </summary>
    internal static class ModelFile
    {
        public static Document Read(ApplicationServices.Application app, string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new InvalidDataException("The model file is not a JSON object: " + path);
            var doc = new Document(app, path);
            if (root["title"] is JsonValue title) doc.Title = title.GetValue<string>();

            foreach (JsonObject o in Items(root, "levels"))
                doc.Add(Fill(new Level { Elevation = (double?)o["elevation"] ?? 0, Category = Category.ByName("Levels") }, o), Id(o));

            foreach (JsonObject o in Items(root, "family_symbols"))
            {
                var sym = new FamilySymbol((bool?)o["active"] ?? false)
                {
                    Family = new Family { Name = (string)o["family"] ?? "" },
                    Category = Category.ByName((string)o["category"]),
                };
                doc.Add(Fill(sym, o), Id(o));
            }

            foreach (JsonObject o in Items(root, "elements"))
            {
                var e = o["symbol"] != null ? new FamilyInstance() : new Element();
                e.Category = Category.ByName((string)o["category"]);
                if (o["host"] != null) e.HostId = new ElementId((long)o["host"]);
                if (o["curve"] is JsonArray c && c.Count == 2)
                    e.Location = new LocationCurve { Curve = Line.CreateBound(Point(c[0]), Point(c[1])) };
                else if (o["point"] is JsonArray p)
                    e.Location = new LocationPoint { Point = Point(p) };
                doc.Add(Fill(e, o), Id(o));
                if (e is FamilyInstance fi) fi.Symbol = doc.GetElement(new ElementId((long)o["symbol"])) as FamilySymbol;
            }
            return doc;
        }

        private static IEnumerable<JsonObject> Items(JsonObject root, string key) =>
            (root[key] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        private static long Id(JsonObject o) => (long?)o["id"] ?? throw new InvalidDataException("An entry has no id.");

        private static XYZ Point(JsonNode n) => new XYZ((double)n[0], (double)n[1], (double)n[2]);

        private static Element Fill(Element e, JsonObject o)
        {
            e.Name = (string)o["name"] ?? "";
            foreach (JsonObject p in Items(o, "parameters"))
            {
                var storage = Enum.Parse<StorageType>((string)p["type"] ?? "String");
                JsonNode v = p["value"];
                object value = v == null ? null : storage switch
                {
                    StorageType.Integer => (int)v,
                    StorageType.Double => (double)v,
                    StorageType.ElementId => new ElementId((long)v),
                    _ => (string)v,
                };
                var builtIn = p["builtin"] != null ? Enum.Parse<BuiltInParameter>((string)p["builtin"]) : BuiltInParameter.INVALID;
                e.AddParameter((string)p["name"], storage, value, (bool?)p["read_only"] ?? false, builtIn, (string)p["unit"] ?? "");
            }
            return e;
        }
    }
}
