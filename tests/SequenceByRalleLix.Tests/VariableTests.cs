/*
 * Round-trips PLC variable lists through several file formats: the program's own CSV, TIA Portal
 * tag tables as XML, CSV and xlsx workbooks, and a PLCopen variable export. Each test writes with
 * one side and reads back with VariableCsv or TiaImport, then compares names, kinds, addresses,
 * types and comments. Files go to a TempFolder per test.
 */
using System.IO.Compression;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using Xunit;

namespace SequenceByRalleLix.Tests;

public class VariableTests
{
    /// <summary>
    /// Sample list with one variable of each kind. The Start comment holds a semicolon and double
    /// quotes so quoting is exercised, and the timer and the constant have no address.
    /// </summary>
    private static List<PlcVariable> Variables() =>
    [
        new() { Name = "Start", Kind = VariableKind.Input, Address = "%I0.0", Comment = "Grøn; \"start\"" },
        new() { Name = "Motor", Kind = VariableKind.Output, Address = "%Q0.1" },
        new() { Name = "T1", Kind = VariableKind.Timer, DataType = "TON", Preset = "T#2s" },
        new() { Name = "Klar", Kind = VariableKind.Marker, Address = "%M1.0" },
        new() { Name = "Niveau", Kind = VariableKind.Analog, Address = "%IW64", DataType = "INT" },
        new() { Name = "Max", Kind = VariableKind.Constant, DataType = "INT" },
    ];

    [Fact]
    public void CsvIsReadBackAsItWasWritten()
    {
        // Compares tuples of every written field, so order and each value must survive the round
        // trip.
        var read = VariableCsv.Read(VariableCsv.Write(Variables())).Variables;

        Assert.Equal(Variables().Select(v => (v.Name, v.Kind, v.Address, v.DataType, v.Comment, v.Preset)),
            read.Select(v => (v.Name, v.Kind, v.Address, v.DataType, v.Comment, v.Preset)));
    }

    [Fact]
    public void TiaTagTablesAreReadFromXmlCsvAndWorkbooks()
    {
        using var folder = new TempFolder();

        var xml = folder.File("tags.xml");
        // TIA XML tag table. Motor's Q address makes it an Output, and the table name appears in
        // the first note.
        File.WriteAllText(xml, """
            <Tagtable name="Standard">
              <Tag type="Bool" addr="%I0.0">Start</Tag>
              <Tag type="Bool" addr="%Q0.1">Motor</Tag>
            </Tagtable>
            """);
        var fromXml = TiaImport.Read(xml);
        Assert.Equal(["Start", "Motor"], fromXml.Variables.Select(v => v.Name));
        Assert.Equal(VariableKind.Output, fromXml.Variables[1].Kind);
        Assert.Contains("Standard", fromXml.Notes[0]);

        var csv = folder.File("tags.csv");
        // Semicolon-separated TIA CSV with its header row; the Comment column must come through.
        File.WriteAllText(csv, "Name;Data Type;Logical Address;Comment\nStart;Bool;%I0.0;Grøn knap\n");
        Assert.Equal("Grøn knap", TiaImport.Read(csv).Variables.Single().Comment);

        var xlsx = folder.File("tags.xlsx");
        // Builds the smallest workbook the reader is given: a zip holding only sheet1.xml with
        // inline strings. The Path column value is expected to appear in the first note.
        using (var zip = ZipFile.Open(xlsx, ZipArchiveMode.Create))
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            writer.Write($"""
                <worksheet xmlns="{main}"><sheetData>
                <row><c r="A1" t="inlineStr"><is><t>Name</t></is></c><c r="B1" t="inlineStr"><is><t>Path</t></is></c><c r="C1" t="inlineStr"><is><t>Data Type</t></is></c><c r="D1" t="inlineStr"><is><t>Logical Address</t></is></c></row>
                <row><c r="A2" t="inlineStr"><is><t>Niveau</t></is></c><c r="B2" t="inlineStr"><is><t>Anlæg</t></is></c><c r="C2" t="inlineStr"><is><t>Int</t></is></c><c r="D2" t="inlineStr"><is><t>%IW64</t></is></c></row>
                </sheetData></worksheet>
                """);
        }
        var fromWorkbook = TiaImport.Read(xlsx);
        Assert.Equal(("Niveau", "%IW64"), (fromWorkbook.Variables.Single().Name, fromWorkbook.Variables.Single().Address));
        Assert.Contains("Anlæg", fromWorkbook.Notes[0]);
    }

    [Fact]
    public void PlcOpenExportIsReadBackByTheImport()
    {
        using var folder = new TempFolder();
        var file = folder.File("variabler.xml");
        File.WriteAllText(file, PlcOpenVariableExport.Write(Variables()));

        // The PLCopen export reads back with names in order. The bit input comes back as %IX0.0,
        // and the timer keeps TON.
        var read = TiaImport.Read(file).Variables;

        Assert.Equal(Variables().Select(v => v.Name), read.Select(v => v.Name));
        Assert.Equal("%IX0.0", read[0].Address); // CODESYS writes the bit address with X
        Assert.Equal("TON", read.Single(v => v.Name == "T1").DataType);
    }

    [Fact]
    public void TiaTagTablesAreWrittenSoTheImportReadsThemBack()
    {
        using var folder = new TempFolder();
        var variables = Variables();
        // Lampe has a lower-case address, and the export writes and reports it as %Q0.2. Ventil
        // and T1 are listed as skipped, and the import reads back exactly the exported count.
        variables.Add(new PlcVariable { Name = "Lampe", Kind = VariableKind.Output, Address = "q0.2", Comment = "Rød" });
        variables.Add(new PlcVariable { Name = "Ventil", Kind = VariableKind.Output, Address = "X9" });

        var xml = folder.File("tags.xml");
        var written = TiaExport.WriteXml(variables, xml, "Anlæg");
        var fromXml = TiaImport.Read(xml).Variables;
        Assert.Equal(written.Exported, fromXml.Count);
        // Exported order is kept, and Niveau's type is written as Int.
        Assert.Equal(["Start", "Motor", "Klar", "Niveau", "Lampe"], fromXml.Select(v => v.Name));
        Assert.Equal("%Q0.2", fromXml.Single(v => v.Name == "Lampe").Address);
        Assert.Equal("Int", fromXml.Single(v => v.Name == "Niveau").DataType);
        Assert.Contains(written.Adjusted, line => line.Contains("%Q0.2"));
        Assert.Contains(written.Skipped, line => line.StartsWith("Ventil"));
        Assert.Contains(written.Skipped, line => line.StartsWith("T1"));

        var xlsx = folder.File("tags.xlsx");
        // The workbook export keeps the comment with its semicolon and quotes, and the table name
        // appears in the first note.
        var workbook = TiaExport.Write(variables, xlsx, "Anlæg");
        var fromWorkbook = TiaImport.Read(xlsx);
        Assert.Equal(workbook.Exported, fromWorkbook.Variables.Count);
        Assert.Equal("Grøn; \"start\"", fromWorkbook.Variables[0].Comment);
        Assert.Equal("Rød", fromWorkbook.Variables.Single(v => v.Name == "Lampe").Comment);
        Assert.Contains("Anlæg", fromWorkbook.Notes[0]);
    }
}
