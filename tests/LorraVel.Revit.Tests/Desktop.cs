using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The dialogs read the console and the handoffs are stopped all at once, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraVel.Revit.Tests;

/// <summary>
/// The desktop that Revit runs on: a HOME with a Documents folder (without one .NET gives no
/// Documents folder on Linux), and the browser stand-in on PATH, which logs what it opens.
/// </summary>
internal static class Desktop
{
    /// <summary>
    /// One HOME for the whole test run, so exports from earlier tests stay in Exports; callers
    /// count before and after or match on the model's title.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("lorravel-home").FullName;
    public static readonly string Exports = Path.Combine(Home, "Documents", "LorraVel", "From Revit");

    static Desktop()
    {
        // The Documents folder must exist before any command asks for it, or the export folder
        // cannot be placed on Linux.
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static UIDocument Model(string title, bool family = false) => new()
    {
        Document = new Document { Title = title, IsFamilyDocument = family },
        ActiveView = new View3D { Name = "{3D}", Id = new ElementId(7) },
    };

    /// <summary>Clicks a button as Revit does, with the dialogs' answers typed in advance.</summary>
    public static Result Click(IExternalCommand command, UIDocument? model, string answers = "")
    {
        // A log of its own for each click, so a browser still starting from the last one can't mix in.
        Environment.SetEnvironmentVariable("LORRAVEL_BROWSER_LOG", Path.Combine(Home, Guid.NewGuid() + ".log"));
        // An answer is one line per dialog; with none left ReadLine gives null and the dialog
        // falls back to its Cancel or Close button.
        Console.SetIn(new StringReader(answers));
        var message = "";
        return command.Execute(new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = model } },
            ref message, new ElementSet());
    }

    /// <summary>The address that the last click opened in the browser.</summary>
    public static string Opened()
    {
        var log = Environment.GetEnvironmentVariable("LORRAVEL_BROWSER_LOG")!;
        // Polls up to 100 times at 100 ms, about 10 s, and only accepts text ending in a newline,
        // so a half-written line is not read.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllText(log) is var text && text.EndsWith('\n')) return text.Trim();
        throw new TimeoutException("The browser stand-in was not started: put stubs/ on PATH.");
    }

    /// <summary>
    /// Before the first export the folder does not exist, which counts as no files.
    /// </summary>
    public static string[] Exported(string pattern = "*") =>
        Directory.Exists(Exports) ? Directory.GetFiles(Exports, pattern) : Array.Empty<string>();
}
