using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace LorraVel.Revit.Tests;

public class CommandTests
{
    [Theory]
    [InlineData(typeof(OpenCommand), Links.App)]
    [InlineData(typeof(HelpCommand), Links.Help)]
    public void Button_OpensItsPageInTheBrowser(Type command, string page)
    {
        Assert.Equal(Result.Succeeded, Desktop.Click((IExternalCommand)Activator.CreateInstance(command)!, null));
        Assert.Equal(page, Desktop.Opened());
    }

    /// <summary>OnStartup needs WPF, which doesn't run here: check what Revit and the ribbon rest on.</summary>
    [Fact]
    public void Manifest_StartsTheApp_AndTheIconsAreEmbedded()
    {
        var addin = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "LorraVel.addin"));
        // Single throws if the manifest has no FullClassName element or more than one, so either
        // case fails the test.
        var type = typeof(App).Assembly.GetType(addin.Descendants("FullClassName").Single().Value);
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(type));

        var resources = typeof(App).Assembly.GetManifestResourceNames();
        foreach (var icon in new[] { "lorravel32", "lorravel16", "open32", "open16", "help32", "help16" })
            Assert.Contains("LorraVel.Revit.Resources." + icon + ".png", resources);
    }
}
