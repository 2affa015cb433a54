/*
 * Builds the tool definitions and the system prompt text that go to the model. BuildTools parses
 * two JSON array literals on every call, moves the write tools onto the end of the read tools, and
 * tags the final entry with an ephemeral cache_control marker. Because the arrays are parsed fresh
 * each time, every caller gets its own mutable array. The writeMode argument does not change the
 * result. SystemPrompt is recomputed on every read, so it always reflects the current
 * Config.RevitVersion and ScriptPatternCache hint.
 */
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services;

/// <summary>
/// Tool schema JSON for the Claude API.
/// Produces the tools array.
/// </summary>
public static class ToolSchemas
{
    /// <summary>
    /// Starts with two newlines so it reads as its own paragraph when joined onto another prompt
    /// string. It tells the model that write tools stay callable with write mode off, because
    /// confirmation is left to a dialog.
    /// </summary>
    public const string WritePromptReadMode =
        "\n\nWrite mode OFF. You CAN call write tools — the user will be asked to confirm. " +
        "Do not refuse to make changes. Call the tool and let the dialog handle it.";

    /// <summary>
    /// Also starts with two newlines so it can be joined as a separate paragraph. It steers the
    /// model towards create_box for simple placeholders and run_revit_csharp for everything else.
    /// </summary>
    public const string WritePromptSuffix =
        "\n\nWrite mode ON. Prefer create_box for placeholders (no family needed). " +
        "For anything else, use run_revit_csharp (C# Revit API). " +
        "State what you will do before bulk/destructive changes. Read first, then act.";

    /// <summary>
    /// Raw string literal holding the read-only tools. Each entry has a name, a description and a
    /// JSON Schema input_schema. Tools that take no arguments still need an object schema with
    /// empty properties. The model sends the name field back when it calls a tool, so renaming an
    /// entry changes what it calls. Several descriptions point at other tools, such as
    /// get_categories supplying the category argument, and list_family_types supplying type_id for
    /// place_family.
    /// </summary>
    private const string ReadToolsJson = """
        [
          { "name": "get_model_info",
            "description": "Title and path of the open Revit model.",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "get_categories",
            "description": "All element categories in the model.",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "get_elements_by_category",
            "description": "Elements by category; total + up to 50 ids/names.",
            "input_schema": { "type": "object", "properties": {
                "category": { "type": "string", "description": "Category name from get_categories." } },
              "required": ["category"] } },
          { "name": "get_element_parameters",
            "description": "Parameters for an element by id.",
            "input_schema": { "type": "object", "properties": {
                "element_id": { "type": "integer", "description": "Element id." } },
              "required": ["element_id"] } },
          { "name": "get_framing_lengths",
            "description": "Total structural framing length (ft + m).",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "get_wall_lengths",
            "description": "Total wall length (ft + m).",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "get_all_elements",
            "description": "Survey: total, per-category counts, sample of 50.",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "list_levels",
            "description": "All levels: id, name, elevation (ft).",
            "input_schema": { "type": "object", "properties": {} } },
          { "name": "list_family_types",
            "description": "Loadable family types, optional category filter. Returns id, family, type, category. Use id as type_id for place_family.",
            "input_schema": { "type": "object", "properties": {
                "category": { "type": "string", "description": "Optional category filter." } } } }
        ]
        """;

    /// <summary>
    /// Write tools in the same shape. The value property in set_element_parameter has no type, so
    /// the schema accepts a string, a number or a boolean. place_family requires only x and y. Both
    /// type_id and type_name are optional, so the schema does not force the model to send either
    /// one.
    /// </summary>
    private const string WriteToolsJson = """
        [
          { "name": "set_element_parameter",
            "description": "Set element parameter; values parsed in model units (e.g. \"3000 mm\"). Read-only refused.",
            "input_schema": { "type": "object", "properties": {
                "element_id": { "type": "integer", "description": "Element id." },
                "parameter_name": { "type": "string", "description": "Param name from get_element_parameters." },
                "value": { "description": "New value (string, number, or bool 0/1)." } },
              "required": ["element_id", "parameter_name", "value"] } },
          { "name": "delete_element",
            "description": "Delete an element by id. One Ctrl+Z to undo.",
            "input_schema": { "type": "object", "properties": {
                "element_id": { "type": "integer", "description": "Element id to delete." } },
              "required": ["element_id"] } },
          { "name": "create_box",
            "description": "DirectShape box: no family needed. Centered at (x,y), base at z. Units: ft (default), m, or mm. Category: Generic Models, Mechanical Equipment, etc.",
            "input_schema": { "type": "object", "properties": {
                "length": { "type": "number", "description": "Size X (>0)." },
                "width": { "type": "number", "description": "Size Y (>0)." },
                "height": { "type": "number", "description": "Size Z (>0)." },
                "x": { "type": "number", "description": "Center X (default 0)." },
                "y": { "type": "number", "description": "Center Y (default 0)." },
                "z": { "type": "number", "description": "Base Z (default 0)." },
                "units": { "type": "string", "description": "'ft' (default), 'm', or 'mm'." },
                "category": { "type": "string", "description": "'Generic Models' (default), 'Mechanical Equipment', 'Specialty Equipment', 'Furniture', 'Mass'." },
                "comment": { "type": "string", "description": "Optional label in Comments param." } },
              "required": ["length", "width", "height"] } },
          { "name": "run_revit_csharp",
            "description": "Run C# Revit API code. Globals: Doc, UiDoc, App. Assign output via OUT or Console.WriteLine. Already in a transaction (use_transaction=false for reads). Imports: System, System.Linq, System.Collections.Generic, Autodesk.Revit.DB, Autodesk.Revit.DB.Structure, Autodesk.Revit.UI.",
            "input_schema": { "type": "object", "properties": {
                "code": { "type": "string", "description": "C# source (statements, no class wrapper)." },
                "description": { "type": "string", "description": "Label for undo entry." },
                "use_transaction": { "type": "boolean", "description": "Wrap in transaction (default true)." } },
              "required": ["code"] } },
          { "name": "place_family",
            "description": "Place a family instance at a point (ft). Resolve type via list_family_types. No host-based families (doors/windows).",
            "input_schema": { "type": "object", "properties": {
                "type_id": { "type": "integer", "description": "FamilySymbol id from list_family_types." },
                "type_name": { "type": "string", "description": "Or: type name, optionally 'Family: Type'." },
                "x": { "type": "number", "description": "X (ft)." },
                "y": { "type": "number", "description": "Y (ft)." },
                "z": { "type": "number", "description": "Z (ft, default 0)." },
                "level_name": { "type": "string", "description": "Host level; defaults to lowest." } },
              "required": ["x", "y"] } }
        ]
        """;

    /// <summary>Read-only tools followed by the write tools; write tools are always offered.</summary>
    public static JsonArray BuildTools(bool writeMode)
    {
        // Parse returns a JsonNode. The cast to JsonArray holds because the literal starts with
        // '['. The null-forgiving operator only silences the compiler.
        JsonArray tools = (JsonArray)JsonNode.Parse(ReadToolsJson)!;
        JsonArray writeTools = (JsonArray)JsonNode.Parse(WriteToolsJson)!;
        // A JsonNode can have only one parent, and adding a node still attached to writeTools
        // throws InvalidOperationException, so each node is detached before it is added. Always
        // taking index 0 keeps the original order: the five write tools land at indices 9 to 13,
        // after the nine read tools.
        while (writeTools.Count > 0)
        {
            JsonNode tool = writeTools[0]!;
            writeTools.RemoveAt(0);
            tools.Add(tool);
        }
        // Mark cache_control on the last tool.
        if (tools.Count > 0)
            tools[tools.Count - 1]!["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
        // With the current literals there are 14 entries, so place_family at index 13 carries the
        // cache_control marker. The whole tools prefix up to it can then be cached as one block.
        return tools;
    }

    /// <summary>
    /// A missing RevitVersion falls back to the literal default in the string. The pattern cache
    /// hint is joined straight onto the end of the last sentence with no separator.
    /// </summary>
    public static string SystemPrompt =>
        $"You are SELTERO Assistant, embedded in Autodesk Revit {Config.RevitVersion ?? "2025"}. " +
        "Call tools to read live model data — prefer calling over guessing. " +
        "Keep replies short and direct. Summarize your reasoning in one brief line — do not narrate every step.\n\n" +
        "If unclear, do NOT guess — list at most 5 action options and wait for a pick. Confirmations: one Yes/No question ending with (Yes/No). When done, report the result and stop — no follow-up questions.\n\n" +
        "Tabular data as markdown tables with imperial + metric units.\n\n" +
        "Revit API notes: use doc.Create.NewDimension() not Dimension.Create. " +
        "Use Location.Point not .Location for points. Use get_Geometry(new Options()) not GetInstanceGeometry. " +
        "Solid.Vertices is not available — iterate Edges instead. " +
        "If a compile error occurs, read the error carefully and adjust — do NOT retry the same broken API call." +
        ScriptPatternCache.GetPromptHint();
}
