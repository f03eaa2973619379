namespace ZallaNix.MCP.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.PipeSizing;


// describe_project_options / set_project_options - the Pipe Sizing Tables
// project options, read and set per Document. set_project_options writes the
// options and redraws the drawn tables straight away.
internal static class PipeSizingProjectOptionsTool
{
	// The Options tab's control kind - "number" is the row's inch allowance.
	private static string Kind(PipeSizingProjectOptions.Row row)
	{
		// Any kind other than text type or line style is reported as "number".
		switch (row.Kind)
		{
			case PipeSizingProjectOptions.RowKind.TextType:
				return "textType";
			case PipeSizingProjectOptions.RowKind.LineStyle:
				return "lineStyle";
			default:
				return "number";
		}
	}

	// An option's current value: a text type or line style by its name, a width
	// as the number of inches.
	private static JToken Value(PipeSizingProjectOptions options, PipeSizingProjectOptions.Row row)
	{
		string stored = row.Get(options);
		return row.Kind == PipeSizingProjectOptions.RowKind.Width
			? PipeSizingProjectOptions.ParseWidth(stored)
			: (JToken)stored;
	}

	// A text/line-style option's choices: what the project has now (plus the row's
	// default, which is named whether or not the project has it yet).
	private static List<string> Choices(Document doc, PipeSizingProjectOptions.Row row)
	{
		List<string> choices = row.Kind == PipeSizingProjectOptions.RowKind.TextType
			? SizingTableDrawings.TextTypeNames(doc)
			: row.Kind == PipeSizingProjectOptions.RowKind.LineStyle
				? SizingTableDrawings.LineStyleNames(doc)
				: null;
		// The default is offered even before the project has it, because drawing a table creates
		// it. It goes first, and the case-insensitive check keeps it from being listed twice.
		if (choices != null && !choices.Contains(row.Default, System.StringComparer.OrdinalIgnoreCase))
			choices.Insert(0, row.Default);
		return choices;
	}

	// An array-of-names argument; missing or null reads as no names.
	private static List<string> ReadNames(JToken token, string what)
	{
		// No names means everything. An empty list makes Describe return every option and treats
		// no section as bad.
		if (token == null || token.Type == JTokenType.Null) return new List<string>();
		if (!(token is JArray array)) throw new McpException(-32602, what + " must be an array of names.");
		return array.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
	}

	public static Task<JToken> DescribeAsync(JObject args)
	{
		// Arguments are checked here, before any work is sent to Revit, so a malformed array fails
		// at once.
		List<string> sections = ReadNames(args?["sections"], "sections");
		List<string> named = ReadNames(args?["options"], "options");

		return RevitDispatcher.RunAsync(uiapp =>
		{
			Document doc = DocumentTarget.Resolve(uiapp, args).Document;
			PipeSizingProjectOptions options;
			try
			{
				options = ProjectData.ReadProjectOptions(doc);
			}
			catch (InvalidOperationException ex)
			{
				// An InvalidOperationException from reading the options is reported as data from a
				// newer version, under its own error code.
				throw new McpException(-32003, ex.Message, new JObject { ["kind"] = "NewerVersionData" });
			}

			// Pipe Sizing Tables is the only section.
			List<string> badSections = sections.Where(s => !string.Equals(
				s, "Pipe Sizing Tables", System.StringComparison.OrdinalIgnoreCase)).ToList();
			if (badSections.Count > 0)
				throw new McpException(-32602,
					"Not a Project Options section: " + string.Join(", ", badSections)
					+ ". The sections are: " + "Pipe Sizing Tables" + ".",
					new JObject
					{
						["kind"] = "UnknownSection",
						["sections"] = new JArray("Pipe Sizing Tables")
					});

			List<string> bad = named.Where(n => PipeSizingProjectOptions.Find(n) == null).ToList();
			if (bad.Count > 0)
				throw new McpException(-32602, "Not a project option: " + string.Join(", ", bad) + ".",
					new JObject
					{
						["kind"] = "UnknownOption",
						["validOptionNames"] = new JArray(PipeSizingProjectOptions.Rows.Select(r => r.Name))
					});

			// Filtering Rows keeps the table's own order and lists each row once, however the
			// names were ordered or repeated.
			IEnumerable<PipeSizingProjectOptions.Row> rows = named.Count > 0
				? PipeSizingProjectOptions.Rows.Where(r => named.Any(n => string.Equals(n, r.Name, System.StringComparison.OrdinalIgnoreCase)))
				: PipeSizingProjectOptions.Rows;
			JArray optionsOut = new JArray();
			foreach (PipeSizingProjectOptions.Row row in rows)
			{
				JObject entry = new JObject
				{
					["name"] = row.Name,
					["label"] = row.Label,
					["subsection"] = "Schedule Settings",
					["type"] = Kind(row),
					["value"] = Value(options, row)
				};
				if (row.Kind == PipeSizingProjectOptions.RowKind.Width)
				{
					entry["unit"] = "inches";
					entry["range"] = PipeSizingProjectOptions.FormatWidth(0.1)
						+ "-" + PipeSizingProjectOptions.FormatWidth(20d);
					entry["default"] = PipeSizingProjectOptions.ParseWidth(row.Default);
				}
				else
				{
					entry["default"] = row.Default;
					// Options asked for by name carry their choices too.
					if (named.Count > 0) entry["choices"] = new JArray(Choices(doc, row));
				}
				optionsOut.Add(entry);
			}

			JObject result = new JObject
			{
				["product"] = McpServerHost.Product,
				["document"] = doc.Title,
				["sections"] = new JArray(new JObject
				{
					["section"] = "Pipe Sizing Tables",
					["options"] = optionsOut
				})
			};

			// The whole describe omits the project's names and says so in a note;
			// options asked for by name carry their choices.
			if (named.Count == 0)
				result["note"] = "The project's text types and line styles are listed only for options named"
					+ " in `options`. A name the project hasn't got yet (the defaults) is created when a"
					+ " table is drawn.";
			return (JToken)result;
		});
	}

	public static Task<JToken> SetAsync(JObject args)
	{
		object valuesToken = args?["values"];
		// A missing, non-object or empty `values` is rejected before Revit is touched.
		if (!(valuesToken is JObject values) || !values.HasValues)
			throw new McpException(-32602,
				"Pass values: {optionName: value}, e.g. {\"pipeSizingTableFlowColumnWidth\": 1.5}.",
				new JObject { ["kind"] = "NothingToSet" });

		return RevitDispatcher.RunAsync(uiapp =>
		{
			Document doc = DocumentTarget.Resolve(uiapp, args).Document;
			PipeSizingProjectOptions options;
			try
			{
				options = ProjectData.ReadProjectOptions(doc);
			}
			catch (InvalidOperationException ex)
			{
				throw new McpException(-32003, ex.Message, new JObject { ["kind"] = "NewerVersionData" });
			}

			// Validate every name and value before writing, so a bad one sets
			// nothing, and say which were bad in one error.
			JArray errors = new JArray();
			List<(PipeSizingProjectOptions.Row row, string value)> plan =
				new List<(PipeSizingProjectOptions.Row, string)>();
			foreach (JProperty prop in values.Properties())
			{
				PipeSizingProjectOptions.Row row = PipeSizingProjectOptions.Find(prop.Name);
				if (row == null)
				{
					errors.Add(new JObject
					{
						["key"] = prop.Name,
						["message"] = "Unknown option '" + prop.Name
							+ "'. The valid names are in error.data.validOptionNames, or call"
							+ " describe_project_options."
					});
					continue;
				}
				// A second key that Find maps to a row already in the plan is reported, not
				// applied. Otherwise the later key would silently win.
				if (plan.Any(x => x.row == row))
				{
					errors.Add(new JObject
					{
						["key"] = prop.Name,
						["message"] = "'" + row.Name + "' is given twice."
					});
					continue;
				}

				string text = TryResolve(doc, row, prop.Value, out string stored, out List<string> choices);
				if (text != null)
				{
					JObject why = new JObject
					{
						["key"] = row.Name,
						["message"] = $"{row.Name} ({row.Label}) {text}."
					};
					if (choices != null)
						why["options"] = new JArray(choices.Take(100));
					errors.Add(why);
					continue;
				}
				plan.Add((row, stored));
			}

			if (errors.Count > 0)
				throw new McpException(-32602, "One or more project options could not be set.",
					new JObject
					{
						["kind"] = "SetValidation",
						["errors"] = errors,
						["validOptionNames"] = new JArray(PipeSizingProjectOptions.Rows.Select(r => r.Name))
					});

			// Refuse when the pipe-sizing data is locked by others.
			List<PipeSizingBorrow.Locked> locked = ProjectData.BorrowPipeSizing(doc);
			// This check comes only after every value has validated, so a request with bad values
			// gets SetValidation, not a lock refusal.
			if (locked.Count > 0)
				throw PipeSizingBorrow.ToolRefusal("Set project options", locked);

			// Each row's value before the edit, so the reply can say whether
			// anything changed.
			Dictionary<PipeSizingProjectOptions.Row, JToken> before = plan.ToDictionary(
				x => x.row, x => Value(options, x.row));

			// The edit goes to a copy, so `options` still holds the stored values that `before`
			// was taken from and that every row's "unchanged" check compares against.
			PipeSizingProjectOptions edited = options.Copy();
			foreach ((PipeSizingProjectOptions.Row row, string value) in plan)
				row.Set(edited, value);

			JObject result = McpWriteScope.Write(uiapp, doc, "Set project options", () =>
			{
				ProjectData.WriteProjectOptions(doc, edited);
				JArray applied = new JArray();
				foreach ((PipeSizingProjectOptions.Row row, string _) in plan)
				{
					JToken after = Value(edited, row);
					JObject entry = new JObject
					{
						["name"] = row.Name,
						["before"] = before[row],
						["after"] = after
					};
					// Both sides pass through Value, so widths compare as parsed numbers. A stored
					// "1.50" set to 1.5 counts as unchanged.
					if (JToken.DeepEquals(before[row], after)) entry["unchanged"] = true;
					applied.Add(entry);
				}
				return new JObject
				{
					["product"] = McpServerHost.Product,
					["document"] = doc.Title,
					["applied"] = applied
				};
			});

			// Redraw the drawn tables with the new options.
			EditPipeSizingTablesTool.DrawnTablesJson(result, SizingTableDrawings.Update(doc));
			return (JToken)result;
		});
	}

	// Parses one proposed value: a width as a number of inches (a JSON number or
	// a string), a named option as a text type or line style the project already
	// has. On failure returns why; on success returns null with the value to store.
	private static string TryResolve(Document doc, PipeSizingProjectOptions.Row row,
		JToken token, out string stored, out List<string> choices)
	{
		stored = null;
		choices = null;
		if (row.Kind == PipeSizingProjectOptions.RowKind.Width)
		{
			double? inches = token.Type == JTokenType.String
				? PipeSizingProjectOptions.ParseWidth((string)token)
				: token.Type == JTokenType.Float || token.Type == JTokenType.Integer
					? PipeSizingProjectOptions.ParseWidth(
						((double)token).ToString(System.Globalization.CultureInfo.InvariantCulture))
					: (double?)null;
			// A null from ParseWidth means the text was not an accepted width. WidthRule gives the
			// wording for the caller.
			if (!inches.HasValue) return "must be " + PipeSizingProjectOptions.WidthRule;
			stored = PipeSizingProjectOptions.FormatWidth(inches.Value);
			return null;
		}

		// A non-string token reads as no name and gets the "must be a ... name" message.
		string name = token.Type == JTokenType.String ? ((string)token).Trim() : null;
		choices = Choices(doc, row);
		if (string.IsNullOrEmpty(name))
			return "must be a " + (row.Kind == PipeSizingProjectOptions.RowKind.TextType
				? "text type" : "line style") + " name";
		string match = choices.FirstOrDefault(c => string.Equals(c, name, System.StringComparison.OrdinalIgnoreCase));
		if (match == null)
			return $"\"{name}\" is not a {(row.Kind == PipeSizingProjectOptions.RowKind.TextType ? "text type" : "line style")} in the project";
		stored = match;	// the project's spelling, not the caller's
		// On success the choices are dropped, since they only go into an error entry.
		choices = null;
		return null;
	}
}
