/*
 * Builds a PLC tag table from the diagram's variables in two file forms. Prepare runs first for
 * both. It drops timers, constants, and variables without a name or a readable address; it cleans
 * names, rewrites addresses into one spelling and maps type names, noting each skip and each
 * change. WriteXml writes one element per tag, and Write packs the same tags, with comments, into
 * a minimal spreadsheet zipped by hand.
 */
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Writes the variables as a TIA Portal tag table: the XML that PLC tags → Import takes (no room for
/// comments there), or the Excel workbook with comments. Only variables TIA accepts as PLC tags are
/// written; the rest are listed with the reason, and every change on the way is reported.
/// </summary>
public static class TiaExport
{
    /// <summary>
    /// Longer names are cut to this many characters.
    /// </summary>
    private const int LongestName = 128;

    /// <summary>I, Q or M (German E and A too), an optional size, the byte and for a bit the bit number.</summary>
    private static readonly Regex Address = new(@"^%?\s*([IQMEA])([XBWD]?)\s*(\d+)(\.[0-7])?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Keys match in any case. A type not listed passes through unchanged, so "dint" becomes DInt
    /// while "String" stays String.
    /// </summary>
    private static readonly Dictionary<string, string> TiaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BOOL"] = "Bool", ["BYTE"] = "Byte", ["WORD"] = "Word", ["DWORD"] = "DWord",
        ["SINT"] = "SInt", ["USINT"] = "USInt", ["INT"] = "Int", ["UINT"] = "UInt",
        ["DINT"] = "DInt", ["UDINT"] = "UDInt", ["REAL"] = "Real", ["LREAL"] = "LReal",
        ["TIME"] = "Time", ["CHAR"] = "Char",
    };

    private sealed record Tag(string Name, string DataType, string Address, string Comment);

    public static TiaExportResult WriteXml(List<PlcVariable> variables, string path, string tagTable)
    {
        var (tags, result) = Prepare(variables);
        // Every tag gets the same fixed HMI flags and no retain, and the tag's name is the
        // element's text.
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("Tagtable", new XAttribute("name", tagTable),
                tags.Select(tag => new XElement("Tag",
                    new XAttribute("type", tag.DataType),
                    new XAttribute("hmiVisible", "True"),
                    new XAttribute("hmiWriteable", "True"),
                    new XAttribute("hmiAccessible", "True"),
                    new XAttribute("retain", "False"),
                    new XAttribute("addr", tag.Address),
                    tag.Name))));
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        document.Save(writer);
        return result;
    }

    public static TiaExportResult Write(List<PlcVariable> variables, string path, string tagTable)
    {
        var (tags, result) = Prepare(variables);
        // A header row comes first, then one row per tag, with the table name under Path and all
        // HMI flags True.
        var rows = new List<string[]> { new[] { "Name", "Path", "Data Type", "Logical Address", "Comment", "Hmi Visible", "Hmi Accessible", "Hmi Writeable" } };
        rows.AddRange(tags.Select(tag => new[] { tag.Name, tagTable, tag.DataType, tag.Address, tag.Comment, "True", "True", "True" }));

        // Opening a zip in Create mode on an existing path fails, so any old file is removed
        // first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // These four fixed parts declare the content types, link the package to the workbook, name
        // its single sheet and link that sheet to its part.
        Part(zip, "[Content_Types].xml", """
            <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>
            """);
        Part(zip, "_rels/.rels", """
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>
            """);
        Part(zip, "xl/workbook.xml", """
            <workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="PLC Tags" sheetId="1" r:id="rId1"/></sheets></workbook>
            """);
        Part(zip, "xl/_rels/workbook.xml.rels", """
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/></Relationships>
            """);

        // Cells hold inline strings, so the workbook needs no shared-strings part.
        var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (var row = 0; row < rows.Count; row++)
        {
            sheet.Append($"<row r=\"{row + 1}\">");
            // Column letters are 'A' plus the index, which covers the eight columns here: row
            // index 1, column 3 is D2. Each value is escaped for XML, and xml:space preserve keeps
            // its outer spaces.
            for (var column = 0; column < rows[row].Length; column++)
                sheet.Append($"<c r=\"{(char)('A' + column)}{row + 1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(rows[row][column])}</t></is></c>");
            sheet.Append("</row>");
        }
        Part(zip, "xl/worksheets/sheet1.xml", sheet.Append("</sheetData></worksheet>").ToString());
        return result;
    }

    private static void Part(ZipArchive zip, string name, string content)
    {
        // The content is trimmed so no whitespace stands before the root element, and disposing
        // the writer closes the entry.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content.Trim());
    }

    /// <summary>The tags TIA will take, made valid where that can be done without guessing.</summary>
    private static (List<Tag> Tags, TiaExportResult Result) Prepare(List<PlcVariable> variables)
    {
        var tags = new List<Tag>();
        var skipped = new List<string>();
        var adjusted = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var variable in variables)
        {
            // The timer and constant checks come before the name check, so a nameless timer is
            // reported as a timer under the placeholder label.
            var label = string.IsNullOrWhiteSpace(variable.Name) ? "(uden navn)" : variable.Name.Trim();
            if (variable.Kind == VariableKind.Timer)
            {
                skipped.Add($"{label}: en timer er ikke et PLC-tag i TIA, men en instans i blokken.");
                continue;
            }
            if (variable.Kind == VariableKind.Constant)
            {
                skipped.Add($"{label}: en konstant hører under brugerkonstanter i TIA.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(variable.Name))
            {
                skipped.Add($"{label}: variablen har intet navn.");
                continue;
            }

            // The address is trimmed before matching, and an empty one gets its own message
            // instead of the unreadable-address one.
            var match = Address.Match(variable.Address.Trim());
            if (variable.Address.Trim().Length == 0 || !match.Success)
            {
                skipped.Add(variable.Address.Trim().Length == 0
                    ? $"{label}: variablen har ingen adresse."
                    : $"{label}: adressen “{variable.Address.Trim()}” kan TIA ikke læse.");
                continue;
            }

            // Quotes and control characters become underscores, then the name is cut to 128
            // characters; either change is reported.
            var name = new string(label.Select(character => character == '"' || char.IsControl(character) ? '_' : character).ToArray());
            if (name.Length > LongestName) name = name[..LongestName];
            if (name != label) adjusted.Add($"“{label}” hedder “{name}” i TIA.");
            // Duplicates are found after cleaning and regardless of case, so of "Motor" and
            // "motor" only the first is kept. A renamed duplicate gets both a renaming note and a
            // skip note.
            if (!names.Add(name))
            {
                skipped.Add($"{label}: navnet findes allerede i tabellen.");
                continue;
            }

            // The address is rebuilt as % plus the upper-cased area and size letters, the byte and
            // any bit. "i 0.3" becomes %I0.3 and is reported, while %MW10 stays unchanged and
            // unreported; E and A are kept, upper-cased.
            var address = "%" + match.Groups[1].Value.ToUpperInvariant() + match.Groups[2].Value.ToUpperInvariant()
                          + match.Groups[3].Value + match.Groups[4].Value;
            if (address != variable.Address.Trim()) adjusted.Add($"{name}: adressen er skrevet som {address}.");

            // A variable without a type is written as Bool.
            var dataType = string.IsNullOrWhiteSpace(variable.DataType) ? "Bool" : variable.DataType.Trim();
            tags.Add(new Tag(name, TiaTypes.GetValueOrDefault(dataType, dataType), address, variable.Comment.Trim()));
        }

        return (tags, new TiaExportResult(tags.Count, skipped, adjusted));
    }
}
