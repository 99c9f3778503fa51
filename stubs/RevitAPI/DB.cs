// Stands in for Revit's Autodesk.Revit.DB: Revit, a CAD program, does not run here. Only what
// the add-in calls is here, and the IFC it exports is a small plain file that records what was
// asked for, not a model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB;

public class ElementId(long value)
{
    public override string ToString() => value.ToString();
}

public class ElementSet;

public class CategorySet;

public class View
{
    public string Name { get; init; } = "";
    public bool IsTemplate { get; init; }
    public ElementId Id { get; init; } = new(-1);
}

public class View3D : View;

public enum IFCVersion { IFC2x3CV2 }

public class IFCExportOptions
{
    public IFCVersion FileVersion { get; set; }
    public bool ExportBaseQuantities { get; set; }
    public bool WallAndColumnSplitting { get; set; }
    public int SpaceBoundaryLevel { get; set; }
    public ElementId? FilterViewId { get; set; }
    internal List<KeyValuePair<string, string>> Options { get; } = new();

    public void AddOption(string name, string value) => Options.Add(new(name, value));
}

/// <summary>An open model.</summary>
public class Document
{
    public string Title { get; init; } = "";
    public bool IsFamilyDocument { get; init; }

    /// <summary>Writes folder/name as a plain IFC (STEP) file whose header names the schema, the title and the options.</summary>
    public bool Export(string folder, string name, IFCExportOptions options)
    {
        static string Option(string name, object value) => "Option [" + name + ": " + value + "]";
        var asked = new List<string>
        {
            "ViewDefinition [" + options.FileVersion + "]",
            Option("ExportBaseQuantities", options.ExportBaseQuantities),
            Option("WallAndColumnSplitting", options.WallAndColumnSplitting),
            Option("SpaceBoundaryLevel", options.SpaceBoundaryLevel),
        };
        if (options.FilterViewId != null) asked.Add(Option("FilterViewId", options.FilterViewId));
        asked.AddRange(options.Options.Select(o => Option(o.Key, o.Value)));
        var schema = options.FileVersion.ToString().StartsWith("IFC2x3") ? "IFC2X3" : "IFC4";
        File.WriteAllLines(Path.Combine(folder, name), new[]
        {
            "ISO-10303-21;",
            "HEADER;",
            "FILE_DESCRIPTION((" + string.Join(",", asked.Select(Step)) + "),'2;1');",
            "FILE_NAME(" + Step(name) + ",'" + DateTime.Now.ToString("s") + "',(''),(''),'','Revit API stand-in','');",
            "FILE_SCHEMA(('" + schema + "'));",
            "ENDSEC;",
            "DATA;",
            "#1=IFCPROJECT('" + Guid.NewGuid().ToString("N")[..22] + "',$," + Step(Title) + ",$,$,$,$,$,$);",
            "ENDSEC;",
            "END-ISO-10303-21;",
        });
        // Always true here; Revit's Export returns false when the export fails.
        return true;
    }

    private static string Step(string s) => "'" + s.Replace("'", "''") + "'";
}

/// <summary>The stand-in changes nothing in a model, so a transaction has nothing to undo.</summary>
public class Transaction : IDisposable
{
    public Transaction(Document document, string name) { }

    /// <summary>
    /// Returns nothing here, while Revit's Start returns a TransactionStatus.
    /// </summary>
    public void Start() { }
    public void RollBack() { }
    public void Dispose() { }
}
