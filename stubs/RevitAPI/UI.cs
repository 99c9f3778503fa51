// Stands in for Revit's Autodesk.Revit.UI: Revit, a CAD program, does not run here. The ribbon
// keeps what the add-in puts on it, and the dialogs are shown and answered on the console.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>
/// Plain records of what Revit passes a command, a ribbon that only lists what is added to it, and
/// dialogs printed to the console and answered from its input.
/// </summary>
public enum Result { Succeeded, Failed, Cancelled }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalCommandAvailability
{
    bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
}

public class UIApplication
{
    public UIDocument? ActiveUIDocument { get; init; }
}

public class UIDocument
{
    public required Document Document { get; init; }
    public required View ActiveView { get; init; }
}

public class ExternalCommandData
{
    public required UIApplication Application { get; init; }
}

/// <summary>What Revit hands an add-in at its start: the ribbon, kept here so it can be shown.</summary>
public class UIControlledApplication
{
    private readonly HashSet<string> _tabs = new();

    public List<RibbonPanel> Panels { get; } = new();

    public void CreateRibbonTab(string tabName)
    {
        if (!_tabs.Add(tabName))
            throw new Exceptions.ArgumentException($"The tab {tabName} already exists.");
    }

    /// <summary>
    /// This stub adds a panel under any tab name, even one never created, whereas Revit throws for
    /// a tab that does not exist.
    /// </summary>
    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        var panel = new RibbonPanel(tabName + " > " + panelName);
        Panels.Add(panel);
        return panel;
    }
}

public class RibbonPanel(string name)
{
    public string Name { get; } = name;
    public List<PushButtonData> Items { get; } = new();

    public void AddItem(PushButtonData item) => Items.Add(item);
}

public class PushButtonData
{
    /// <summary>
    /// Name and assemblyName are dropped here, while Revit keeps both on the button.
    /// </summary>
    public PushButtonData(string name, string text, string assemblyName, string className) =>
        (Text, ClassName) = (text, className);

    public string Text { get; }
    public string ClassName { get; }
    public string ToolTip { get; set; } = "";
    public string LongDescription { get; set; } = "";
    public ImageSource? LargeImage { get; set; }
    public ImageSource? Image { get; set; }
    public string? AvailabilityClassName { get; set; }

    public void SetContextualHelp(ContextualHelp help) { }
}

public enum ContextualHelpType { Url }

public class ContextualHelp
{
    public ContextualHelp(ContextualHelpType type, string address) { }
}

public enum TaskDialogCommandLinkId { CommandLink1 = 1, CommandLink2 }

[Flags]
public enum TaskDialogCommonButtons { Cancel = 1, Close = 2 }

public enum TaskDialogResult { Cancel, Close, CommandLink1 = 1001, CommandLink2 }

/// <summary>A dialog on the console: a command link's number picks it, anything else is Cancel or Close.</summary>
public class TaskDialog(string title)
{
    private readonly SortedDictionary<int, string> _links = new();

    public string MainInstruction { get; set; } = "";
    public string MainContent { get; set; } = "";
    public TaskDialogCommonButtons CommonButtons { get; set; }
    public bool AllowCancellation { get; set; }
    public string FooterText { get; set; } = "";

    public void AddCommandLink(TaskDialogCommandLinkId id, string text, string supportingText = "") =>
        _links[(int)id] = supportingText.Length == 0 ? text : text + "\n     " + supportingText;

    public TaskDialogResult Show()
    {
        Console.WriteLine($"[{title}] {MainInstruction}\n{MainContent}");
        foreach (var (number, text) in _links) Console.WriteLine($"  {number}. {text}");
        if (FooterText.Length > 0) Console.WriteLine(FooterText);
        var button = CommonButtons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
        Console.Write($"Type a number, or Enter for {button}: ");
        var answer = Console.ReadLine();
        Console.WriteLine();
        return int.TryParse(answer, out var picked) && _links.ContainsKey(picked)
            ? (TaskDialogResult)(1000 + picked)
            : button;
    }

    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.WriteLine($"[{title}] {mainInstruction}");
        return TaskDialogResult.Close;
    }
}
