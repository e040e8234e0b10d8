/*
 * Builds a PLCopenXML document as a string that holds one global variable list for the given
 * variables. Write lays out a fixed project skeleton, and Declarations streams one variable
 * element per usable input through Identifier, Unique, IecAddress and TypeOf. The list name
 * appears in three places: the content header, the globalVars element and the project structure.
 * One freshly generated object id links the globalVars data block to its entry in the project
 * structure.
 */
using System.Xml.Linq;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Skriver variablerne som en PLCopenXML-fil med en global variabelliste, som CODESYS kan importere.
/// </summary>
public static class PlcOpenVariableExport
{
    public const string DefaultListName = "Variabler";

    private const string Vendor = "http://www.3s-software.com/plcopenxml/";

    /// <summary>
    /// A null or empty listName falls back to DefaultListName through Identifier. The same local
    /// timestamp, which carries no offset, is used as both creation and modification time.
    /// </summary>
    public static string Write(IEnumerable<Models.PlcVariable> variables, string? listName = null)
    {
        string name = Identifier(listName, DefaultListName);
        string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        string objectId = Guid.NewGuid().ToString("D");

        XDocument document = new(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(Ns + "project",
                new XElement(Ns + "fileHeader",
                    new XAttribute("companyName", "RalleLix"),
                    new XAttribute("productName", "Sequence by RalleLix"),
                    new XAttribute("productVersion", Views.StartView.AppVersion),
                    new XAttribute("creationDateTime", now)),
                new XElement(Ns + "contentHeader",
                    new XAttribute("name", name),
                    new XAttribute("modificationDateTime", now),
                    new XElement(Ns + "coordinateInfo",
                        Scaling("fbd"), Scaling("ld"), Scaling("sfc")),
                    new XElement(Ns + "addData", Data("projectinformation", "implementation",
                        new XElement(Ns + "ProjectInformation")))),
                new XElement(Ns + "types",
                    new XElement(Ns + "dataTypes"),
                    new XElement(Ns + "pous")),
                new XElement(Ns + "instances",
                    new XElement(Ns + "configurations")),
                new XElement(Ns + "addData",
                    Data("globalvars", "implementation",
                        new XElement(Ns + "globalVars",
                            new XAttribute("name", name),
                            Declarations(variables),
                            new XElement(Ns + "addData", Data("objectid", "discard",
                                new XElement(Ns + "ObjectId", objectId))))),
                    Data("projectstructure", "discard",
                        new XElement(Ns + "ProjectStructure",
                            new XElement(Ns + "Object",
                                new XAttribute("Name", name),
                                new XAttribute("ObjectId", objectId)))))));

        // XDocument.ToString leaves out the XML declaration, so it is prepended here by hand.
        return document.Declaration + Environment.NewLine + document;
    }

    /// <summary>
    /// Wraps content in a data element whose name is Vendor plus the given key. handleUnknown is
    /// set to either implementation or discard.
    /// </summary>
    private static XElement Data(string name, string handleUnknown, XElement content)
    {
        return new XElement(Ns + "data",
            new XAttribute("name", Vendor + name),
            new XAttribute("handleUnknown", handleUnknown),
            content);
    }

    /// <summary>
    /// Gives the fbd, ld and sfc entries a 1:1 scaling in coordinateInfo.
    /// </summary>
    private static XElement Scaling(string language)
    {
        return new XElement(Ns + language,
            new XElement(Ns + "scaling", new XAttribute("x", 1), new XAttribute("y", 1)));
    }

    /// <summary>
    /// Declarations is a lazy iterator, so the variables are read only when the XML tree is built
    /// in Write. Entries with a blank name are skipped without producing output.
    /// </summary>
    private static IEnumerable<XElement> Declarations(IEnumerable<Models.PlcVariable> variables)
    {
        // The set ignores case, so names that differ only in letter case are treated as
        // duplicates.
        HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);
        foreach (Models.PlcVariable variable in variables)
        {
            if (string.IsNullOrWhiteSpace(variable.Name))
            {
                continue;
            }

            // Duplicates are renamed by Unique. For example, if Identifier yields "Start" and then
            // "start", the second becomes "start_2".
            string name = Unique(Identifier(variable.Name, "Variabel"), taken);
            XElement declaration = new(Ns + "variable", new XAttribute("name", name));

            string? address = IecAddress(variable.Address);
            if (address is not null)
            {
                declaration.Add(new XAttribute("address", address));
            }

            declaration.Add(new XElement(Ns + "type", TypeOf(variable)));

            if (!string.IsNullOrWhiteSpace(variable.Comment))
            {
                declaration.Add(new XElement(Ns + "documentation",
                    new XElement(Xhtml + "xhtml", variable.Comment.Trim())));
            }

            yield return declaration;
        }
    }

    /// <summary>
    /// A Timer kind always becomes the derived type TON, whatever DataType holds. A null or blank
    /// DataType becomes BOOL.
    /// </summary>
    private static XElement TypeOf(Models.PlcVariable variable)
    {
        if (variable.Kind == Models.VariableKind.Timer)
        {
            return new XElement(Ns + "derived", new XAttribute("name", "TON"));
        }

        return (variable.DataType ?? "").Trim().ToUpperInvariant() switch
        {
            "BOOL" or "BOOLEAN" or "" => new XElement(Ns + "BOOL"),
            "BYTE" => new XElement(Ns + "BYTE"),
            "WORD" => new XElement(Ns + "WORD"),
            "DWORD" => new XElement(Ns + "DWORD"),
            "SINT" => new XElement(Ns + "SINT"),
            "INT" => new XElement(Ns + "INT"),
            "DINT" => new XElement(Ns + "DINT"),
            "UINT" => new XElement(Ns + "UINT"),
            "UDINT" => new XElement(Ns + "UDINT"),
            "REAL" => new XElement(Ns + "REAL"),
            "LREAL" => new XElement(Ns + "LREAL"),
            "TIME" => new XElement(Ns + "TIME"),
            "STRING" => new XElement(Ns + "string"),
            _ => new XElement(Ns + "derived", new XAttribute("name", variable.DataType.Trim()))
        };
    }

    /// <summary>
    /// IEC-adresse af typen <c>%IX0.0</c>/<c>%QW4</c>/<c>%ID8</c>. Er den i forvejen i IEC-form,
    /// bruges den med store bogstaver. Ukendte skrivemåder udelades i stedet for at blive til en fejl-adresse.
    /// </summary>
    private static string? IecAddress(string address)
    {
        // Only addresses in the I, M or Q area that start with '%' are accepted; anything else
        // gives null, and no address attribute is written.
        string raw = (address ?? "").Trim();
        if (raw.Length < 2 || raw[0] != '%')
        {
            return null;
        }

        char area = char.ToUpperInvariant(raw[1]);
        if (area is not ('I' or 'M' or 'Q'))
        {
            return null;
        }

        string rest = raw[2..];
        if (rest.Length == 0)
        {
            return null;
        }

        // A size letter is already present, so the text is kept but uppercased, for example "%qw4"
        // becomes "%QW4".
        if (char.IsLetter(rest[0]))
        {
            return $"%{area}{rest.ToUpperInvariant()}";
        }

        // With no size letter, a dot implies a bit address and no dot implies a word. For example,
        // "%I0.0" becomes "%IX0.0" and "%Q4" becomes "%QW4".
        return $"%{area}{(rest.Contains('.') ? "X" : "W")}{rest}";
    }

    private static string Identifier(string? raw, string fallback)
    {
        return CodeGenerator.PlcIdentifier(raw ?? "", fallback, false);
    }

    /// <summary>
    /// Tries the candidate first, then appends _2, _3 and so on until the set accepts a name. This
    /// always ends because the set is finite. Each accepted name is recorded in taken, so later
    /// entries see it.
    /// </summary>
    private static string Unique(string candidate, HashSet<string> taken)
    {
        if (taken.Add(candidate))
        {
            return candidate;
        }

        int suffix = 2;
        while (true)
        {
            string value = $"{candidate}_{suffix}";
            if (taken.Add(value))
            {
                return value;
            }

            suffix += 1;
        }
    }

    private static readonly XNamespace Ns = "http://www.plcopen.org/xml/tc6_0200";
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";
}
