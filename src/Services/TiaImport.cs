using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Reads variables from Siemens TIA Portal exports, CODESYS PLCopen XML exports or workbooks.
/// </summary>
/// <remarks>
/// The source format decides which variables are accepted, but every format is converted to the
/// same header rows and decoded by <see cref="VariableCsv.ReadRows" />. Keeping that decoding in
/// one place gives BOOL, INT, REAL, TIME and path handling one interpretation shared by every
/// importer, while each branch only locates the path, type, address and documentation fields that
/// its engineering tool stores differently.
/// </remarks>
public static class TiaImport
{
    /// <summary>Namespace for SpreadsheetML worksheet elements.</summary>
    private static readonly XNamespace Main =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>Namespace for XLSX package relationship parts.</summary>
    private static readonly XNamespace PackageRelations =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Namespace of the relationship id referenced by workbook sheet elements.</summary>
    private static readonly XNamespace DocumentRelations =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static VariableImport Read(string path)
    {
        // The extension is not trusted: a file named .xml can really be an .xlsx, and the
        // sniff below is the only way to tell the two apart before parsing.
        if (LooksLikeZip(path))
        {
            return ReadWorkbook(path);
        }

        var text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');

        if (!text.StartsWith('<'))
        {
            // Not XML at all: hand the text to the flat CSV reader.
            return VariableCsv.Read(text);
        }

        return ReadXml(text);
    }

    /// <summary>True when the file starts with the local file header signature of a ZIP archive.</summary>
    private static bool LooksLikeZip(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new[] { stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte() };
        return header is [0x50, 0x4B, 0x03, 0x04];
    }

    /// <summary>
    /// Finds the variables in one of three XML layouts: TIA tag tables with
    /// <c>&lt;Tag type="..." addr="..."&gt;</c> elements, TIA exports whose tags carry
    /// <c>Name</c> and <c>LogicalAddress</c> child elements, or PLCopen XML
    /// <c>&lt;variable&gt;</c> elements. Each is handed to
    /// <see cref="VariableCsv.ReadRows" /> through its own column layout.
    /// </summary>
    private static VariableImport ReadXml(string text)
    {
        XDocument document;

        try
        {
            document = XDocument.Parse(text);
        }
        catch (Exception error)
        {
            return new VariableImport(
                Array.Empty<PlcVariable>(),
                new[] { "Filen er ikke gyldig XML: " + error.Message });
        }

        var openness = document
            .Descendants()
            .Where(element => element.Name.LocalName == "Tag" && element.Attribute("addr") != null)
            .ToList();

        if (openness.Count > 0)
        {
            var rows = new List<List<string>>
            {
                new() { "Name", "Data Type", "Logical Address" },
            };
            rows.AddRange(openness.Select(tag => new List<string>
            {
                tag.Value.Trim(),
                (string?)tag.Attribute("type") ?? "",
                (string?)tag.Attribute("addr") ?? "",
            }));

            return Note(VariableCsv.ReadRows(rows), TableNames(document, "Tagtable"));
        }

        var exported = document
            .Descendants()
            .Where(element => element.Elements().Any(child => child.Name.LocalName == "Name")
                && element.Elements().Any(child => child.Name.LocalName == "LogicalAddress"))
            .ToList();

        if (exported.Count > 0)
        {
            var rows = new List<List<string>>
            {
                new() { "Name", "Data Type", "Logical Address", "Comment" },
            };
            rows.AddRange(exported.Select(tag => new List<string>
            {
                Child(tag, "Name"),
                Child(tag, "DataTypeName"),
                Child(tag, "LogicalAddress"),
                CommentOf(tag),
            }));

            return Note(VariableCsv.ReadRows(rows), TableNames(document, "SW.Tags.PlcTagTable"));
        }

        var plcOpen = PlcOpenVariables(document);
        if (plcOpen.Count > 0)
        {
            return Note(
                VariableCsv.ReadRows(plcOpen),
                TableNames(document, "pou").Concat(TableNames(document, "globalVars")).ToList());
        }

        return new VariableImport(Array.Empty<PlcVariable>(), new[]
        {
            "Filen indeholder ingen variabler der kunne genkendes.",
            "Fra TIA Portal: højreklik på PLC-tags → Eksportér.",
            "Fra CODESYS: højreklik på en global variabelliste → Eksportér → PLCopen XML.",
        });
    }

    private static List<List<string>> PlcOpenVariables(XDocument document)
    {
        var rows = new List<List<string>>();
        var variables = document.Descendants()
            .Where(element => element.Name.LocalName == "variable"
                && element.Attribute("name") != null
                && element.Elements().Any(child => child.Name.LocalName == "type"))
            .ToList();
        if (variables.Count == 0)
        {
            return rows;
        }

        rows.Add(["Name", "Data Type", "Logical Address", "Comment"]);
        foreach (var variable in variables)
        {
            var type = PlcOpenType(variable);
            if (type.Contains("SFCStepType", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            rows.Add([
                (string?)variable.Attribute("name") ?? "",
                type,
                (string?)variable.Attribute("address") ?? "",
                PlcOpenComment(variable),
            ]);
        }

        return rows.Count > 1 ? rows : [];
    }

    private static string PlcOpenType(XElement variable)
    {
        var root = variable.Elements().FirstOrDefault(child => child.Name.LocalName == "type")?.Elements().FirstOrDefault();
        if (root is null)
        {
            return "";
        }
        return (string?)root.Attribute("name") ?? root.Name.LocalName;
    }

    private static string PlcOpenComment(XElement variable) =>
        variable.Elements().FirstOrDefault(child => child.Name.LocalName == "documentation")?.Value.Trim() ?? "";

    private static string Child(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// The first non-empty <c>Text</c> inside the tag's comment, or the comment's whole value
    /// when it has none.
    /// </summary>
    private static string CommentOf(XElement attributeList)
    {
        var container = attributeList.Parent ?? attributeList;
        var commentElement = container.Descendants().FirstOrDefault(element =>
            element.Name.LocalName == "Comment"
            || (string?)element.Attribute("CompositionName") == "Comment");

        if (commentElement is null)
        {
            return "";
        }

        var text = commentElement
            .Descendants()
            .Where(element => element.Name.LocalName == "Text")
            .Select(element => element.Value.Trim())
            .FirstOrDefault(value => value.Length > 0);

        return text ?? commentElement.Value.Trim();
    }

    private static List<string> TableNames(XDocument document, string elementName) =>
        document
            .Descendants()
            .Where(element => element.Name.LocalName == elementName)
            .Select(NameOf)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToList();

    private static string NameOf(XElement table)
    {
        var attribute = (string?)table.Attribute("name");
        if (!string.IsNullOrEmpty(attribute))
        {
            return attribute;
        }

        // Otherwise the name is a child element, directly or under AttributeList.
        var named = Child(table, "Name");
        if (named.Length > 0)
        {
            return named;
        }

        var attributeList = table.Elements().FirstOrDefault(child => child.Name.LocalName == "AttributeList");
        return attributeList is null ? "" : Child(attributeList, "Name");
    }

    private static VariableImport ReadWorkbook(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var shared = SharedStrings(archive);
        var sheets = Sheets(archive);

        if (sheets.Count == 0)
        {
            return new VariableImport(
                Array.Empty<PlcVariable>(),
                new[] { "Excel-filen har ingen ark." });
        }

        // Every sheet is read, not just the first; each sheet repeats the header row, so only
        // the first sheet's header is kept.
        var rows = new List<List<string>>();
        var names = new List<string>();
        foreach (var (name, entry) in sheets)
        {
            var sheetRows = SheetRows(entry, shared);
            if (sheetRows.Count == 0)
            {
                continue;
            }

            rows.AddRange(rows.Count == 0 ? sheetRows : sheetRows.Skip(1));
            names.Add(name);
        }

        var result = VariableCsv.ReadRows(rows);
        var paths = PathColumn(rows);
        return Note(result, paths.Count > 0 ? paths : names);
    }

    /// <summary>
    /// The distinct values of a 'sti'/'path' column, in sheet order. A workbook that carries one
    /// is a full variable export, and saying that beats a bare sheet or table name: the names are
    /// TIA tag-table names, which read like the file rather than like what it contains.
    /// </summary>
    private static List<string> PathColumn(List<List<string>> rows)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        var column = rows[0].FindIndex(cell =>
            cell.Trim().Equals("path", StringComparison.OrdinalIgnoreCase)
            || cell.Trim().Equals("sti", StringComparison.OrdinalIgnoreCase));
        if (column < 0)
        {
            return [];
        }

        return rows
            .Skip(1)
            .Where(row => column < row.Count)
            .Select(row => row[column].Trim())
            .Where(value => value.Length > 0)
            .Distinct()
            .ToList();
    }

    private static VariableImport Note(VariableImport result, List<string> tables)
    {
        if (tables.Count == 0)
        {
            return result;
        }

        // Saying where the variables came from lets the result be checked against the right
        // table.
        var notes = result.Notes.ToList();
        notes.Insert(0, tables.Count == 1
            ? "Læst fra tagtabellen “" + tables[0] + "”."
            : "Læst fra tagtabellerne: " + string.Join(", ", tables.Select(name => "“" + name + "”")) + ".");
        return result with { Notes = notes };
    }

    /// <summary>
    /// Cell text lives in one shared table; cells refer to it by index rather than
    /// repeating the text.
    /// </summary>
    private static List<string> SharedStrings(ZipArchive archive)
    {
        var strings = new List<string>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return strings;
        }

        using var stream = entry.Open();
        foreach (var item in XDocument.Load(stream).Root?.Elements(Main + "si") ?? Array.Empty<XElement>())
        {
            // Rich text splits one value across several runs; joining them keeps
            // formatted cells readable instead of silently truncating them.
            strings.Add(string.Concat(item.Descendants(Main + "t").Select(part => part.Value)));
        }

        return strings;
    }

    private static List<(string Name, ZipArchiveEntry Entry)> Sheets(ZipArchive archive)
    {
        var sheets = new List<(string, ZipArchiveEntry)>();
        var workbook = archive.GetEntry("xl/workbook.xml");

        if (workbook is null)
        {
            // No workbook part (a pared-down or hand-built file): read the worksheets in a
            // stable order instead of refusing the file.
            foreach (var entry in archive.Entries
                .Where(e => e.FullName.StartsWith("xl/worksheets/") && e.FullName.EndsWith(".xml"))
                .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
            {
                sheets.Add(("", entry));
            }

            return sheets;
        }

        var targets = RelationTargets(archive);
        using (var stream = workbook.Open())
        {
            foreach (var element in XDocument.Load(stream).Descendants(Main + "sheet"))
            {
                var id = (string?)element.Attribute(DocumentRelations + "id");
                if (id is null || !targets.TryGetValue(id, out var target))
                {
                    continue;
                }

                var entry = archive.GetEntry("xl/" + target.TrimStart('/'))
                    ?? archive.GetEntry(target.TrimStart('/'));
                if (entry is not null)
                {
                    sheets.Add(((string?)element.Attribute("name") ?? "", entry));
                }
            }
        }

        return sheets;
    }

    private static Dictionary<string, string> RelationTargets(ZipArchive archive)
    {
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        var relations = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (relations is null)
        {
            return targets;
        }

        using var stream = relations.Open();
        foreach (var element in XDocument.Load(stream).Descendants(PackageRelations + "Relationship"))
        {
            var id = (string?)element.Attribute("Id");
            var target = (string?)element.Attribute("Target");
            if (id is not null && target is not null)
            {
                targets[id] = target;
            }
        }

        return targets;
    }

    private static List<List<string>> SheetRows(ZipArchiveEntry entry, List<string> shared)
    {
        var rows = new List<List<string>>();
        using var stream = entry.Open();

        foreach (var rowElement in XDocument.Load(stream).Descendants(Main + "row"))
        {
            var row = new List<string>();
            foreach (var cell in rowElement.Elements(Main + "c"))
            {
                var index = ColumnOf((string?)cell.Attribute("r"));
                if (index >= 0)
                {
                    while (row.Count < index)
                    {
                        row.Add(""); // Cells absent from the XML are empty, not a shifted row.
                    }
                }

                row.Add(Value(cell, shared));
            }

            if (row.Any(value => value.Length > 0))
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// The column of a cell reference such as 'C7' as a zero-based index: 'A' is 0,
    /// 'Z' is 25, 'AA' is 26. -1 when the reference has no letters.
    /// </summary>
    private static int ColumnOf(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return -1;
        }

        var column = 0;
        foreach (var character in reference)
        {
            if (char.ToUpperInvariant(character) is < 'A' or > 'Z')
            {
                break;
            }

            column = column * 26 + (char.ToUpperInvariant(character) - 'A' + 1);
        }

        return column - 1;
    }

    private static string Value(XElement cell, List<string> shared)
    {
        var type = (string?)cell.Attribute("t") ?? "n";

        if (type == "inlineStr")
        {
            return string.Concat(cell.Descendants(Main + "t").Select(part => part.Value));
        }

        var raw = cell.Element(Main + "v")?.Value ?? "";

        return type switch
        {
            // 's' stores an index into the shared-string table, not the text itself.
            "s" => int.TryParse(raw, out var index) && index >= 0 && index < shared.Count
                ? shared[index]
                : "",
            "b" => raw == "1" ? "True" : "False",
            _ => raw,
        };
    }
}
