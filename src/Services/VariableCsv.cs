/*
 * Converts PLC variable lists to and from delimited text, reporting problems as notes instead of
 * throwing. Write emits a semicolon-separated table under a fixed header row and quotes fields
 * where needed. Read works in stages: SplitRows cuts the whole text into records while respecting
 * quotes, DetectSeparator picks the delimiter from the first record, ParseRow splits each record
 * into cells, and ReadRows maps header names to columns and builds the variables.
 */
using System.Text;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>Resultatet af en importfil: variablerne der kunne læses, og hvad der kunne ikke.</summary>
public sealed record VariableImport(IReadOnlyList<PlcVariable> Variables, IReadOnlyList<string> Notes);

/// <summary>
/// Læser og skriver variabel-filer som CSV. CSV åbnes i Excel og kan skrives ud — det er det,
/// der gør det nemt at få en variabelliste fra automation-teamet, som ikke gider vores format.
/// </summary>
public static class VariableCsv
{
    /// <summary>
    /// The order here must match the cells in Write, and each header lowercases to a name
    /// MapColumns recognises, so a written file reads back with every column found.
    /// </summary>
    private static readonly string[] Headers = ["Navn", "Kategori", "Adresse", "Datatype", "Kommentar", "Forvalgt tid"];

    /// <summary>Excel foretrækker BOM'en på tegnsættet — uden den tegnes æ, ø og å forkert.</summary>
    public static Encoding FileEncoding { get; } = new UTF8Encoding(true);

    public static string Write(IEnumerable<PlcVariable> variables)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', Headers));
        foreach (var variable in variables)
            sb.AppendLine(string.Join(';', [Field(variable.Name), Field(variable.KindLabel), Field(variable.Address), Field(variable.DataType), Field(variable.Comment), Field(variable.Preset)]));
        return sb.ToString();
    }

    // Semikolon, fordi Excel i dansk/tysk Windows bruger `;` som CSV-skilletegn — komma giver
    // én kolonne pr. linje i stedet. Indlæsning genkender også komma og tabulator.
    private static string Field(string value)
    {
        // Null becomes an empty cell. Only fields containing a semicolon, quote or line break are
        // quoted, with inner quotes doubled: say "hi" becomes "say ""hi""".
        value ??= "";
        return value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    public static VariableImport Read(string text)
    {
        var lines = SplitRows(text);
        // Empty text, or text of only line breaks, yields no records and stops here with a single
        // note.
        if (lines.Count == 0) return new([], ["Filen er tom."]);
        var separator = DetectSeparator(lines[0]);
        return ReadRows(lines.Select(line => ParseRow(line, separator)).ToList());
    }

    internal static VariableImport ReadRows(List<List<string>> rows)
    {
        var notes = new List<string>();
        var variables = new List<PlcVariable>();
        if (rows.Count == 0) return new(variables, ["Filen er tom."]);

        // Column positions come from the first row; any role not found gets -1, which Cell turns
        // into an empty value.
        var columns = MapColumns(rows[0], notes);
        var firstDataRow = 1;

        // Har filen ingen overskriftsrække, læses den som de kolonner eksemplet viser.
        if (columns.Name < 0)
        {
            // Without a recognisable name heading, the first row is treated as data and a fixed
            // layout without a category column is assumed, so each kind is judged from the
            // address.
            columns = new Columns(0, -1, 1, 2, 3, 4);
            firstDataRow = 0;
            notes.Add("Filen har ingen overskriftsrække der kunne genkendes. Kolonnerne læses som navn, adresse, datatype, kommentar, tid.");
        }

        // Names are compared after trimming and case-insensitively in the current culture, so
        // "Start" and "START" count as the same variable and only the first is kept.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        for (var i = firstDataRow; i < rows.Count; i++)
        {
            var cells = rows[i];
            var name = Cell(cells, columns.Name).Trim();
            // Rows with a blank name cell, including rows too short to reach that column, are
            // skipped without a note.
            if (name.Length == 0) continue;

            if (!seen.Add(name))
            {
                notes.Add($"“{name}” står flere gange i filen. Kun den første er læst.");
                continue;
            }

            var address = Cell(cells, columns.Address).Trim();
            variables.Add(new PlcVariable
            {
                Name = name,
                Kind = ParseKind(Cell(cells, columns.Kind), address),
                Address = address,
                DataType = Cell(cells, columns.DataType).Trim(),
                Comment = Cell(cells, columns.Comment).Trim(),
                Preset = Cell(cells, columns.Preset).Trim(),
            });
        }

        if (variables.Count == 0)
            notes.Add("Der blev ikke fundet nogen variabler i filen.");

        return new(variables, notes);
    }

    private static Columns MapColumns(List<string> header, List<string> notes)
    {
        // Matches a whole trimmed, lowercased header cell exactly, not a substring, and returns
        // the leftmost column that equals any candidate.
        int Find(string[] candidates)
        {
            for (var i = 0; i < header.Count; i++)
            {
                var cell = header[i].Trim().ToLowerInvariant();
                if (candidates.Any(candidate => cell == candidate))
                    return i;
            }
            return -1;
        }

        var name = Find(["navn", "name", "symbol", "tag", "variabel", "variable"]);
        var kind = Find(["kategori", "kind", "variabeltype", "category"]);
        var address = Find(["adresse", "address", "logical address", "logisk adresse", "operand"]);
        var type = Find(["datatype", "data type", "data_type", "type"]);
        var comment = Find(["kommentar", "comment", "beskrivelse", "description"]);
        var preset = Find(["forvalgt tid", "forvalgt", "preset", "pt", "tid"]);

        if (name >= 0 && kind < 0)
            notes.Add("Filen har ingen kategori-kolonne. Typen gættes ud fra adressen — I bliver til indgang, Q til udgang, M til mærke.");

        return new Columns(name, kind, address, type, comment, preset);
    }

    private sealed record Columns(int Name, int Kind, int Address, int DataType, int Comment, int Preset);

    private static string Cell(List<string> cells, int index)
        => index < 0 || index >= cells.Count ? "" : cells[index];

    private static VariableKind ParseKind(string raw, string address)
    {
        // A recognised category word wins, checked in order with a mix of prefix, substring and
        // exact matches, so "udgang 1" and "Coil" both give Output; an unrecognised word falls
        // through to the address.
        var word = raw.Trim().ToLowerInvariant();
        if (word.Length > 0)
        {
            if (word.StartsWith("indgang") || word == "input" || word == "in" || word == "i") return VariableKind.Input;
            if (word.StartsWith("udgang") || word.Contains("coil") || word == "output" || word == "out" || word == "q") return VariableKind.Output;
            if (word.StartsWith("timer") || word == "ton" || word == "tof" || word == "tp") return VariableKind.Timer;
            if (word.StartsWith("mærke") || word.StartsWith("maerke") || word == "marker" || word == "flag" || word == "merker") return VariableKind.Marker;
            if (word.StartsWith("analog")) return VariableKind.Analog;
            if (word.StartsWith("konstant") || word.StartsWith("constant")) return VariableKind.Constant;
        }

        // Ingen kategori angivet — så er det adressen, der må afgøre det.
        var adresse = address.Trim().TrimStart('%').TrimStart();
        if (adresse.Length == 0) return VariableKind.Input;
        // Only the first letter after an optional leading % and spaces counts: "%Q0.1" gives
        // Output, "MW10" Marker, "E1.0" Input; an empty or unmatched address defaults to Input.
        return char.ToUpperInvariant(adresse[0]) switch
        {
            'E' or 'I' => VariableKind.Input,
            'A' or 'Q' => VariableKind.Output,
            'M' => VariableKind.Marker,
            'T' => VariableKind.Timer,
            _ => VariableKind.Input,
        };
    }

    private static char DetectSeparator(string headerLine)
    {
        var semicolons = headerLine.Count(character => character == ';');
        var commas = headerLine.Count(character => character == ',');
        var tabs = headerLine.Count(character => character == '\t');
        // Tabs must strictly outnumber both other characters; otherwise commas win only when more
        // numerous than semicolons, so ties and lines with none of them give a semicolon.
        if (tabs > semicolons && tabs > commas) return '\t';
        return commas > semicolons ? ',' : ';';
    }

    /// <summary>
    /// Hele filen på én gang i stedet for pr. linje — et celleværdi med et linjeskift inde i
    /// citationstegn må ikke tro på sig selv for sig, og en rigtig CRLF + BOM må heller ikke
    /// efterlade en tom række.
    /// </summary>
    private static List<string> SplitRows(string text)
    {
        var rows = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // Quotes stay in the text for ParseRow; a doubled quote flips the flag twice, so
            // escaped quotes don't end the quoted section here.
            if (character == '"') { quoted = !quoted; current.Append(character); continue; }
            if (!quoted && (character == '\n' || character == '\r'))
            {
                // A CR followed by LF counts as one break, and empty records are dropped, so blank
                // lines never become rows.
                if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                if (current.Length > 0) rows.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(character);
        }
        if (current.Length > 0) rows.Add(current.ToString());
        // A leading byte order mark is removed so it doesn't spoil the first header name.
        if (rows.Count > 0) rows[0] = rows[0].TrimStart('\uFEFF');
        return rows;
    }

    /// <summary>Citationstegn kan omslutte et celleværdi, fx når kommentaren skal rumme semikolon.</summary>
    private static List<string> ParseRow(string row, char separator)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < row.Length; i++)
        {
            var character = row[i];
            if (quoted)
            {
                if (character == '"')
                {
                    // Inside quotes a doubled quote yields one literal quote; a single quote
                    // closes the quoted part, and later characters still join the same cell.
                    if (i + 1 < row.Length && row[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = false;
                }
                else current.Append(character);
                continue;
            }

            if (character == '"') { quoted = true; continue; }
            if (character == separator) { cells.Add(current.ToString()); current.Clear(); continue; }
            current.Append(character);
        }
        // The last cell is always added, so an empty record gives one empty cell and a trailing
        // separator gives a trailing empty cell.
        cells.Add(current.ToString());
        return cells;
    }
}
