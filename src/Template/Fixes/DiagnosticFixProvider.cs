/*
 * Builds quick fixes for template diagnostics and applies them to a JSON document tree in place.
 * GetFixes parses the diagnostic's JSON path and picks one builder by diagnostic code. Each
 * builder checks the current document and the diagnostic message, then returns zero, one or two
 * QuickFix objects. Each fix carries an apply delegate that re-checks its conditions on the
 * document it receives, edits it, and returns false when the edit no longer fits. ApplyFixes runs
 * the diagnostics in order against one shared root, so a fix applied earlier changes what later
 * diagnostics see.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NetReporter.Common;
using NetReporter.Template.Parsing;

namespace NetReporter.Template.Fixes;

/// Быстрые исправления для диагностик шаблона.
public static partial class DiagnosticFixProvider
{
    /// <summary>
    /// This order sets the order in which Expand writes side properties when it replaces a
    /// shorthand.
    /// </summary>
    private static readonly string[] Sides = ["Top", "Right", "Bottom", "Left"];

    public static IReadOnlyList<QuickFix> GetFixes(
        JsonNode root,
        Diagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(diagnostic);

        // A diagnostic whose path does not parse gets no fixes rather than an exception.
        if (!JsonPathAccess.TryParse(diagnostic.JsonPath, out PathSegment[] path))
            return [];

        // Only exceptions thrown while fixes are being built are caught here; exceptions thrown
        // later by an apply delegate are not.
        try
        {
            // Unlisted codes yield an empty list; NRP012 and NRP013 share one builder, and
            // NRP020/NRP021 differ only in the property prefix.
            return diagnostic.Code switch
            {
                "NRP012" or "NRP013" => RenameProperty(root, diagnostic, path),
                "NRP015" => SetEnumValue(root, diagnostic, path),
                "NRP026" => FixStyleRef(root, diagnostic, path),
                "NRP027" => AddBaseStyle(root, diagnostic),
                "NRP022" => AddTableCell(root, diagnostic, path),
                "NRP029" => AddHashToColor(root, diagnostic, path),
                "NRP020" => ExpandSides(root, diagnostic, path, "margin"),
                "NRP021" => ExpandSides(root, diagnostic, path, "padding"),
                "NRP030" => RemoveProperty(root, diagnostic, path),
                _ => []
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Отсутствующий путь или неподходящие данные — просто пропустить.
            return [];
        }
    }

    /// <summary>
    /// Each diagnostic ends up in either applied or skipped, and at most one fix is applied per
    /// diagnostic.
    /// </summary>
    public static QuickFixReport ApplyFixes(JsonNode root, IEnumerable<Diagnostic> diagnostics, bool safeOnly = true)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(diagnostics);

        var applied = new List<QuickFix>();
        var skipped = new List<SkippedDiagnostic>();

        foreach (var diagnostic in diagnostics)
        {
            // Fixes are computed against root as already changed by earlier iterations, so they
            // reflect edits made for earlier diagnostics.
            IReadOnlyList<QuickFix> fixes = GetFixes(root, diagnostic);
            if (fixes.Count == 0)
            {
                skipped.Add(new SkippedDiagnostic(
                    diagnostic,
                    QuickFixSkipReason.NoFixAvailable));
                continue;
            }

            // With safeOnly the first safe fix wins; otherwise the first fix is taken, e.g.
            // use-existing-style before create-style for NRP026.
            QuickFix? candidate = safeOnly
                ? fixes.FirstOrDefault(f => f.IsSafe)
                : fixes[0];

            if (candidate is null)
            {
                // Диагностики с поправками есть, но безопасной среди них нет.
                skipped.Add(new SkippedDiagnostic(
                    diagnostic,
                    QuickFixSkipReason.NotSafe));
                continue;
            }

            if (candidate.Apply(root))
            {
                applied.Add(candidate);
            }
            else
            {
                skipped.Add(new SkippedDiagnostic(
                    diagnostic,
                    QuickFixSkipReason.NoLongerApplicable));
            }
        }

        return new QuickFixReport(applied, skipped);
    }

    // NRP012/NRP013 — переименование свойства по подсказке из сообщения диагностики.
    private static QuickFix[] RenameProperty(JsonNode root, Diagnostic diagnostic, PathSegment[] path)
    {
        // The new name comes only from a hint parsed out of the message, and the last path segment
        // must be a property name.
        string? suggestion = NameSuggester.TryParseHint(diagnostic.Message);
        if (suggestion is null || path.Length == 0 || !path[path.Length - 1].IsProperty)
            return [];
        string old = path[path.Length - 1].Name;

        // Refusing when the suggested name already exists keeps the rename from overwriting
        // another property's value.
        if (JsonPathAccess.ParentObject(root, path) is not { } current ||
            !current.ContainsKey(old) ||
            current.ContainsKey(suggestion))
        {
            return [];
        }

        return
        [
            new QuickFix(
                diagnostic,
                "rename-property",
                $"Přejmenovat „{old}“ na „{suggestion}“",
                $"Přejmenuje vlastnost {old} na {suggestion}; zůstane na stejném místě a se stejnou hodnotou.",
                isSafe: true,
                apply: doc => Rename(doc, path, suggestion))
        ];
    }

    /// <summary>
    /// Repeats the checks from RenameProperty at apply time, since the document it receives may
    /// differ from the one the fix was built on.
    /// </summary>
    private static bool Rename(JsonNode root, PathSegment[] path, string newName)
    {
        string old = path[path.Length - 1].Name;
        if (JsonPathAccess.ParentObject(root, path) is not { } current ||
            !current.ContainsKey(old) ||
            current.ContainsKey(newName))
        {
            return false;
        }

        // JsonObject has no rename, so the entries are copied, the object is emptied and then
        // refilled with the one key swapped, which keeps the property in its original position.
        // Clear also detaches the value nodes, which lets them be added back.
        List<KeyValuePair<string, JsonNode?>> entries = current.ToList();
        current.Clear();
        foreach ((string key, JsonNode? value) in entries)
            current[key == old ? newName : key] = value;

        return true;
    }

    // NRP015 — недопустимое значение перечисления: заменить ближайшим допустимым из сообщения.
    private static QuickFix[] SetEnumValue(
        JsonNode root,
        Diagnostic diagnostic,
        PathSegment[] path)
    {
        // The value in the document must equal the value quoted in the message exactly, so a fix
        // is offered only when message and document agree.
        Match match = EnumMessageRegex().Match(diagnostic.Message);
        if (!match.Success ||
            !TryGetString(root, path, out string current) ||
            current != match.Groups["value"].Value)
        {
            return [];
        }

        // The allowed values are the list text split on '/', trimmed, with empty parts dropped;
        // for example 'a / b / c' gives a, b and c.
        string? candidate = NameSuggester.Suggest(
            current,
            match.Groups["list"].Value.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (candidate is null || candidate == current)
            return [];

        // The apply delegate replaces the value only if it still equals the invalid value seen
        // here.
        return
        [
            new QuickFix(
                diagnostic,
                "set-enum-value",
                $"Nahradit „{current}“ hodnotou „{candidate}“",
                $"Nahradí neplatnou hodnotu {current} nejpodobnější povolenou hodnotou {candidate}.",
                isSafe: true,
                apply: doc => TryGetString(doc, path, out string actual) &&
                              actual == current &&
                              JsonPathAccess.TryReplace(doc, path, JsonValue.Create(candidate)))
        ];
    }

    // NRP026 — ссылка на несуществующий стиль: ближайший существующий стиль или новый пустой.
    private static QuickFix[] FixStyleRef(JsonNode root, Diagnostic diagnostic, PathSegment[] path)
    {
        // The reference is compared after trimming, so ' header ' in the document matches a
        // message naming header, and the fixes use the trimmed name.
        Match match = StyleMessageRegex().Match(diagnostic.Message);
        if (!match.Success ||
            !TryGetString(root, path, out string raw) ||
            raw.Trim() != match.Groups["name"].Value ||
            string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        string name = raw.Trim();
        var fixes = new List<QuickFix>();
        // Styles count only when root is an object whose styles property is itself an object.
        JsonObject? styles = (root as JsonObject)?["styles"] as JsonObject;

        // The nearest name is not offered when it equals the reference ignoring case.
        if (styles is not null &&
            NameSuggester.Suggest(name, styles.Select(s => s.Key)) is { } nearest &&
            !string.Equals(nearest, name, StringComparison.OrdinalIgnoreCase))
        {
            fixes.Add(new QuickFix(
                diagnostic,
                "use-existing-style",
                "Použít styl „" + nearest + "“",
                $"Nahradí odkaz na neexistující styl {name} nejpodobnějším existujícím stylem {nearest}.",
                isSafe: true,
                apply: doc => TryGetString(doc, path, out string actual) &&
                              actual.Trim() == name &&
                              JsonPathAccess.TryReplace(doc, path, JsonValue.Create(nearest))));
        }

        // Creating a style is offered when styles is an object or absent; when it is absent,
        // EnsureStyles adds it at apply time.
        if (styles is not null || root["styles"] is null)
        {
            fixes.Add(new QuickFix(
                diagnostic,
                "create-style",
                "Vytvořit prázdný styl „" + name + "“",
                "Doplní do styles prázdný styl " + name + ", na který odkaz ukazuje; vzhled se nezmění, styl se jen dá dál upravit.",
                isSafe: true,
                apply: doc => CreateEmptyStyle(doc, name)));
        }

        return fixes.ToArray();
    }

    /// <summary>
    /// Fails when root is not an object, when styles is not an object, or when a style with the
    /// same name in any casing already exists.
    /// </summary>
    private static bool CreateEmptyStyle(JsonNode root, string name)
    {
        if (root is not JsonObject o ||
            EnsureStyles(o) is not { } styles ||
            styles.Any(s => string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        styles[name] = new JsonObject();
        return true;
    }

    // NRP027 — нет базового стиля: добавить пустой стиль base.
    private static QuickFix[] AddBaseStyle(JsonNode root, Diagnostic diagnostic)
    {
        // A fix is offered when styles is missing, or when it is an object without a base key in
        // any casing.
        return root is not JsonObject rootObject ? [] : rootObject["styles"] switch
        {
            null => [EmptyBaseStyleFix(diagnostic)],
            JsonObject styles when !styles.Any(style => string.Equals(style.Key, "base", StringComparison.OrdinalIgnoreCase)) => [EmptyBaseStyleFix(diagnostic)],
            _ => []
        };
    }

    private static QuickFix EmptyBaseStyleFix(Diagnostic diagnostic) => new(
        diagnostic,
        "add-base-style",
        "Doplnit prázdný základní styl „base“",
        "Doplní do styles prázdný styl base; vzhled se nezmění, základní písmo, velikost a barvu pak stačí nastavit na jednom místě.",
        isSafe: true,
        apply: AddBase);

    private static bool AddBase(JsonNode root)
    {
        if (root is not JsonObject o ||
            EnsureStyles(o) is not { } styles ||
            styles.Any(s => string.Equals(s.Key, "base", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Inserted at index 0 so that base is the first style.
        styles.Insert(0, "base", new JsonObject());
        return true;
    }

    // Объект styles ставится сразу после последнего из page/meta, иначе в конец.
    private static JsonObject? EnsureStyles(JsonObject root)
    {
        // An existing styles value is returned only if it is an object; any other value yields
        // null, and callers then return false.
        if (root.TryGetPropertyValue("styles", out JsonNode? existing))
            return existing as JsonObject;

        var styles = new JsonObject();
        (string Key, int Index) anchor = root.Select((entry, index) => (entry.Key, index))
            .LastOrDefault(e => e.Key is "page" or "meta");
        // Example: with keys meta, page, body the new styles goes to index 2, right after page;
        // with neither key the default tuple has a null Key and styles is appended.
        if (anchor.Key is not null) root.Insert(anchor.Index + 1, "styles", styles);
        else root["styles"] = styles;
        return styles;
    }

    // NRP022 — нет ячейки для колонки: добавить ячейку с текстом из одноимённого поля строки.
    private static QuickFix[] AddTableCell(JsonNode root, Diagnostic diagnostic, PathSegment[] path)
    {
        Match match = CellMessageRegex().Match(diagnostic.Message);
        // The path must lead to the cells object itself, and the column name comes from the
        // message.
        if (!match.Success || JsonPathAccess.Resolve(root, path) is not JsonObject cells) return [];

        var column = match.Groups["key"].Value;
        // An existing cell key equal to the column ignoring case blocks the fix.
        if (column.Length == 0 || cells.Any(c => string.Equals(c.Key, column, StringComparison.OrdinalIgnoreCase)))
            return [];

        return
        [
            new QuickFix(
                diagnostic,
                "add-table-cell",
                "Doplnit buňku pro sloupec „" + column + "“",
                "Doplní do rows.cells buňku " + column + " s textem z pole stejného jména řádku; text pak stačí upravit.",
                isSafe: true,
                apply: doc => AddCell(doc, path, column))
        ];
    }

    // Текст ячейки берёт псевдоним строки из «as», иначе «item».
    private static bool AddCell(JsonNode root, PathSegment[] path, string column)
    {
        if (JsonPathAccess.Resolve(root, path) is not JsonObject cells ||
            cells.Any(c => string.Equals(c.Key, column, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The alias is read from the object one path segment above cells and trimmed; a missing,
        // non-string or blank value falls back to item.
        string alias = JsonPathAccess.Resolve(root, path, path.Length - 1) is JsonObject rows &&
                       rows["as"] is JsonValue av &&
                       av.TryGetValue<string>(out string? a) &&
                       !string.IsNullOrWhiteSpace(a)
            ? a.Trim()
            : "item";
        // Binding text is written only when both names are identifiers; e.g. alias row and column
        // price give {{row.price}}, while a column named unit price gets empty text.
        bool canBind = IsIdentifier(column) && IsIdentifier(alias);
        cells[column] = new JsonObject
        {
            ["text"] = canBind ? "{{" + alias + "." + column + "}}" : string.Empty
        };
        return true;
    }

    // NRP029 — hex-цвет без «#».
    private static QuickFix[] AddHashToColor(JsonNode root, Diagnostic diagnostic, PathSegment[] path)
    {
        // Accepts 3, 4, 6 or 8 hex digits after trimming, e.g. ff8800 becomes #ff8800.
        if (!TryGetString(root, path, out string raw) ||
            !HexWithoutHashRegex().IsMatch(raw.Trim()))
        {
            return [];
        }

        string fixedColor = "#" + raw.Trim();

        // The apply delegate compares against the untrimmed original, so any change to the stored
        // text, spaces included, makes it decline.
        return
        [
            new QuickFix(
                diagnostic,
                "add-color-hash",
                "Zapsat barvu jako „" + fixedColor + "“",
                "Přidá k hex barvě " + raw.Trim() + " křížek; graf barvu bez křížku nepřečte a použije SteelBlue.",
                isSafe: true,
                apply: doc => TryGetString(doc, path, out string actual) &&
                              actual == raw &&
                              JsonPathAccess.TryReplace(doc, path, JsonValue.Create(fixedColor)))
        ];
    }

    // NRP020/NRP021 — общее значение отступа вместе со значениями сторон: расписать по сторонам.
    private static QuickFix[] ExpandSides(JsonNode root, Diagnostic diagnostic, PathSegment[] path, string prefix)
    {
        // A conflict means the shorthand prefixMm and at least one side, such as prefixTopMm, both
        // hold non-null values.
        if (JsonPathAccess.Resolve(root, path) is not JsonObject style || !HasConflict(style, prefix))
            return [];

        string shorthand = prefix + "Mm";

        return
        [
            new QuickFix(
                diagnostic,
                "expand-" + prefix,
                "Rozepsat " + shorthand + " na strany",
                $"Zapíše hodnotu {shorthand} do stran, které nemají vlastní hodnotu, a {shorthand} odstraní. Strana s vlastní hodnotou vyhrává už teď, takže se vzhled nezmění.",
                isSafe: true,
                apply: doc => JsonPathAccess.Resolve(doc, path) is JsonObject current &&
                              HasConflict(current, prefix) &&
                              Expand(current, prefix))
        ];
    }

    private static bool HasConflict(JsonObject style, string prefix)
    {
        return HasValue(style, prefix + "Mm") &&
               Sides.Any(side => HasValue(style, prefix + side + "Mm"));
    }

    /// <summary>
    /// A property set to JSON null counts as having no value.
    /// </summary>
    private static bool HasValue(JsonObject obj, string name)
    {
        return obj.TryGetPropertyValue(name, out JsonNode? value) && value is not null;
    }

    /// <summary>
    /// Example with prefix padding: paddingMm 2, paddingTopMm 5 and paddingLeftMm null give missing
    /// Right, Bottom and Left. The rebuilt object holds paddingRightMm 2, paddingBottomMm 2 and
    /// paddingLeftMm 2 at the shorthand's former place, followed by paddingTopMm 5.
    /// </summary>
    private static bool Expand(JsonObject style, string prefix)
    {
        string shorthand = prefix + "Mm";
        string[] sideNames = Sides.Select(side => prefix + side + "Mm").ToArray();
        // Not null here, because both callers confirm HasConflict first.
        JsonNode? value = style[shorthand];
        HashSet<string> missing = sideNames.Where(side => !HasValue(style, side)).ToHashSet(StringComparer.Ordinal);

        // The object is rebuilt, as in Rename, so the written sides take the shorthand's position.
        List<KeyValuePair<string, JsonNode?>> entries = style.ToList();
        style.Clear();
        foreach ((string key, JsonNode? node) in entries)
        {
            if (key == shorthand)
            {
                // Each side gets its own DeepClone, because one node cannot belong to two parents.
                foreach (string side in sideNames.Where(missing.Contains))
                    style[side] = value!.DeepClone();
                continue;
            }

            // Missing sides that hold null are dropped, so they neither reappear empty nor
            // overwrite a side already written at the shorthand's place.
            if (node is not null || !missing.Contains(key))
                style[key] = node;
        }

        return true;
    }

    // NRP030 — свойство, которое span нигде не использует.
    private static QuickFix[] RemoveProperty(JsonNode root, Diagnostic diagnostic, PathSegment[] path)
    {
        if (path.Length == 0 ||
            !path[path.Length - 1].IsProperty ||
            JsonPathAccess.ParentObject(root, path) is not { } parent ||
            !parent.ContainsKey(path[path.Length - 1].Name))
        {
            return [];
        }

        string name = path[path.Length - 1].Name;

        // Marked unsafe, so ApplyFixes with safeOnly skips it as NotSafe.
        return
        [
            new QuickFix(
                diagnostic,
                "remove-property",
                "Odebrat „" + name + "“ ze stylu spanu",
                "Odebere vlastnost " + name + ", kterou span nepoužije v žádném výstupu. Vzhled se nezmění, ale ze šablony zmizí hodnota, kterou autor zapsal, proto to není bezpečná oprava.",
                isSafe: false,
                apply: doc => JsonPathAccess.ParentObject(doc, path) is { } current && current.Remove(name))
        ];
    }

    /// <summary>
    /// Succeeds only for a JsonValue holding a string; numbers, objects and unresolved paths leave
    /// value empty and return false.
    /// </summary>
    private static bool TryGetString(JsonNode root, IReadOnlyList<PathSegment> path, out string value)
    {
        value = string.Empty;
        if (JsonPathAccess.Resolve(root, path) is JsonValue node &&
            node.TryGetValue<string>(out string? text))
        {
            value = text;
            return true;
        }

        return false;
    }

    /// <summary>
    /// char.IsLetter accepts any Unicode letter; digits are allowed after the first character.
    /// </summary>
    private static bool IsIdentifier(string name)
    {
        return name.Length > 0 &&
               (char.IsLetter(name[0]) || name[0] == '_') &&
               name.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Singleline lets the captured value span line breaks; the list capture runs up to the final
    /// period.
    /// </summary>
    [GeneratedRegex("^Hodnota '(?<value>.*)' není povolená pro enum (?<list>.+)\\.$", RegexOptions.Singleline)]
    private static partial Regex EnumMessageRegex();

    /// <summary>
    /// Not anchored at the end, so the message may continue after the name.
    /// </summary>
    [GeneratedRegex("^Styl '(?<name>.*)' není definovaný", RegexOptions.Singleline)]
    private static partial Regex StyleMessageRegex();

    [GeneratedRegex("^Chybí definice buňky pro sloupec '(?<key>.*)'\\.$", RegexOptions.Singleline)]
    private static partial Regex CellMessageRegex();

    /// <summary>
    /// Hex strings of 5 or 7 digits are rejected, as is a leading #.
    /// </summary>
    [GeneratedRegex("^(?:[0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")]
    private static partial Regex HexWithoutHashRegex();
}
