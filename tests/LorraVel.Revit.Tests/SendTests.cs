/*
 * Drives SendCommand end to end. A click with typed dialog answers exports an IFC into the Exports
 * folder, the test reads its header options, and then it follows the browser address to the
 * handoff and checks /info and the model bytes. Guard cases must cancel and leave the folder's
 * file count unchanged. Dispose stops every handoff, so no server outlives a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Xunit;

namespace LorraVel.Revit.Tests;

public class SendTests : IDisposable
{
    public void Dispose() => LocalHandoff.StopAll();

    [Fact]
    public async Task WholeModel_IsExportedHandedToLorraVelAndStoppedAtShutdown()
    {
        // The answer "2" picks the second command link in the 3D dialog, which this test treats as
        // the whole model.
        Assert.Equal(Result.Succeeded, Desktop.Click(new SendCommand(), Desktop.Model("Tower A.rvt"), "2\n"));

        var file = Assert.Single(Desktop.Exported("Tower A_*"));
        // The file name is the title, an underscore, a dashed date, an underscore and four more
        // digits.
        Assert.Matches(@"^Tower A_\d{4}-\d\d-\d\d_\d{4}\.ifc$", Path.GetFileName(file));
        var ifc = File.ReadAllText(file);
        Assert.Contains("ViewDefinition [IFC2x3CV2]", ifc);
        Assert.Contains("ExportBaseQuantities: True", ifc);
        Assert.Contains("WallAndColumnSplitting: False", ifc);
        Assert.Contains("SpaceBoundaryLevel: 1", ifc);
        Assert.DoesNotContain("FilterViewId", ifc);

        // The handoff address arrives percent-encoded in the bim parameter, and the name parameter
        // carries the title with .ifc in place of .rvt, with the space sent as %20.
        var opened = Regex.Match(Desktop.Opened(), @"^https://takeoff\.example/app/\?bim=(.+)&from=revit&name=Tower%20A\.ifc$");
        Assert.True(opened.Success);
        var handoff = Uri.UnescapeDataString(opened.Groups[1].Value);

        using var http = new HttpClient();
        var info = await HandoffTests.Get(http, handoff + "/info", Links.Site);
        Assert.Equal(Links.Site, info.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal($"{{\"app\":\"revit\",\"name\":\"{Path.GetFileName(file)}\",\"size\":{new FileInfo(file).Length}}}",
            await info.Content.ReadAsStringAsync());
        var model = await HandoffTests.Get(http, handoff + "/model.ifc", Links.Site);
        Assert.Equal(File.ReadAllBytes(file), await model.Content.ReadAsByteArrayAsync());

        // A new App instance, not the one that started the handoff, stops it, so shutdown must
        // reach handoffs started by any instance.
        new App().OnShutdown(new UIControlledApplication());
        // Once stopped, nothing listens at the address, so the connection fails and HttpClient
        // throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(handoff + "/info"));
    }

    [Fact]
    public void VisibleOnly_ExportsWhatTheViewShowsWithItsRooms()
    {
        // The answer "1" picks the first command link; the title has no .rvt, so the file name is
        // the title unchanged.
        Assert.Equal(Result.Succeeded, Desktop.Click(new SendCommand(), Desktop.Model("Tower B"), "1\n"));

        var ifc = File.ReadAllText(Assert.Single(Desktop.Exported("Tower B_*")));
        // 7 is the ElementId that Desktop.Model gives the 3D view, which is used as the export
        // filter.
        Assert.Contains("FilterViewId: 7", ifc);
        Assert.Contains("VisibleElementsOfCurrentView: true", ifc);
        Assert.Contains("ExportRoomsInView: true", ifc);
    }

    [Theory]
    [InlineData(null, false, "2\n")] // no open project
    [InlineData("Door.rfa", true, "2\n")] // a family, even if the whole model were asked for
    [InlineData("Tower C", false, "")] // Cancel in the 3D dialog
    public void Guards_EndCancelledAndWriteNoFile(string? title, bool family, string answers)
    {
        // Earlier tests share the Exports folder, so the test compares file counts rather than
        // expecting the folder to be empty.
        var before = Desktop.Exported().Length;
        var model = title == null ? null : Desktop.Model(title, family);

        // With empty answers, ReadLine gives no number and the dialog returns its default button,
        // which must end the command as Cancelled.
        Assert.Equal(Result.Cancelled, Desktop.Click(new SendCommand(), model, answers));
        Assert.Equal(before, Desktop.Exported().Length);
    }

    [Fact]
    public void Safe_GivesANameThatWindowsAndTheBrowserAccept()
    {
        // Examples: "/" becomes "_", a .RVT ending is removed whatever its case, spaces and dots
        // at either end are trimmed, a name left empty becomes "Revit model", and 81 characters
        // are cut to 80.
        Assert.Equal("Tower_A", SendCommand.Safe("Tower/A"));
        Assert.Equal("Tower A", SendCommand.Safe("Tower A.RVT"));
        Assert.Equal("Tower A", SendCommand.Safe(" ..Tower A.. "));
        Assert.Equal("Revit model", SendCommand.Safe(" . "));
        Assert.Equal(new string('x', 80), SendCommand.Safe(new string('x', 81)));
    }
}
