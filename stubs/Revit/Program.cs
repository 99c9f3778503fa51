// Stands in for Revit, the CAD program that loads the add-in and does not run here. It does
// Revit's part and no more: starts the add-in, opens the model, clicks one button, shuts down.
//   dotnet run --project stubs/Revit -- <send|open|help> ["Model title.rvt"]
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorraVel.Revit;

IExternalCommand? command = args.FirstOrDefault() switch
{
    "send" => new SendCommand(),
    "open" => new OpenCommand(),
    "help" => new HelpCommand(),
    _ => null,
};
if (command == null)
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/Revit -- <send|open|help> [\"Model title.rvt\"]");
    return 2;
}

// Like Revit, an add-in that fails to start is reported and the session goes on.
var ribbon = new UIControlledApplication();
var app = new App();
try
{
    Console.WriteLine($"LorraVel started: {app.OnStartup(ribbon)}");
    foreach (var panel in ribbon.Panels)
        foreach (var button in panel.Items)
            Console.WriteLine($"  {panel.Name}: {button.Text.Replace('\n', ' ')} ({button.ClassName})");
}
catch (Exception ex)
{
    Console.WriteLine($"LorraVel could not start: {ex.Message}");
}

// The model opens in its 3D view; a .rfa is a family; with no title no project is open.
var title = args.ElementAtOrDefault(1);
var model = title == null ? null : new UIDocument
{
    Document = new Document { Title = title, IsFamilyDocument = title.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) },
    ActiveView = new View3D { Name = "{3D}", Id = new ElementId(1) },
};

// Revit shows this message to the user when a command fails; here it is never printed.
var message = "";
var result = command.Execute(new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = model } },
    ref message, new ElementSet());
Console.WriteLine($"{args[0]}: {result}");

app.OnShutdown(ribbon);
return 0;
