using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LorraVel.Revit;

/// <summary>
/// "Send the model to LorraVel" for Revit. LorraVel measures IFC models, and Revit can
/// always write one, so this add-in is deliberately simple: export the open project to a
/// plain IFC file, hand the file to LorraVel in the browser on this computer, open the web
/// app.
/// </summary>
public class App : IExternalApplication
{
    public const string TabName = "LorraVel";

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            try { app.CreateRibbonTab(TabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* the tab already exists */ }

            var panel = app.CreateRibbonPanel(TabName, "Quantity take-off");
            var dll = Assembly.GetExecutingAssembly().Location;

            // Send to LorraVel: the one job of this plugin. Exports and hands the model over.
            var send = new PushButtonData("LorraVel_Send", "Send to\nLorraVel", dll, typeof(SendCommand).FullName!)
            {
                ToolTip = "Send this model to LorraVel to measure it and price the Bill of Quantities.",
                LongDescription =
                    "Exports the model as IFC with base quantities and rooms, then opens LorraVel " +
                    "in your browser with the model ready to import. In a 3D view you can send " +
                    "only what is visible, for example without furniture or the site.",
                LargeImage = Icon("lorravel32.png"),
                Image = Icon("lorravel16.png"),
            };
            send.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, Links.Help));
            panel.AddItem(send);

            // Open LorraVel: reopen the web app without exporting anything again.
            var open = new PushButtonData("LorraVel_Open", "Open\nLorraVel", dll, typeof(OpenCommand).FullName!)
            {
                ToolTip = "Open LorraVel in your browser.",
                LargeImage = Icon("open32.png"),
                Image = Icon("open16.png"),
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            };
            panel.AddItem(open);

            // Help: how the add-in works and where to get training and support.
            var help = new PushButtonData("LorraVel_Help", "Help", dll, typeof(HelpCommand).FullName!)
            {
                ToolTip = "How the LorraVel add-in works, training and support.",
                LargeImage = Icon("help32.png"),
                Image = Icon("help16.png"),
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            };
            panel.AddItem(help);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show(TabName, $"The LorraVel tab could not be created:\n{ex.Message}");
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        // Stops every handoff listener still open so none outlives the session.
        LocalHandoff.StopAll();
        return Result.Succeeded;
    }

    /// <summary>
    /// Decodes a 16x16 or 32x32 PNG embedded in the assembly, frozen so Revit can reuse it
    /// from its own thread. Returns null rather than failing if the resource is missing or
    /// cannot be decoded: a plain text button is far better than a broken ribbon.
    /// </summary>
    internal static BitmapImage? Icon(string name)
    {
        try
        {
            // A missing resource gives null here, not an exception, and the button shows without
            // an icon.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorraVel.Revit.Resources." + name);
            if (stream == null) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            // OnLoad reads the whole image during EndInit, so the stream is not needed afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
}

/// <summary>Always enabled: these buttons work with or without an open project.</summary>
public class AlwaysAvailable : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selected) => true;
}

/// <summary>
/// Revit turns a command's exceptions into a warning dialog showing the raw Type.Member
/// text. Show readable messages ourselves and report the command as failed instead.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SendCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        if (uiDoc == null)
        {
            TaskDialog.Show("LorraVel", "Open a Revit project first, then click Send to LorraVel.");
            return Result.Cancelled;
        }

        var doc = uiDoc.Document;
        if (doc.IsFamilyDocument)
        {
            TaskDialog.Show("LorraVel", "This is a family. Open the project model (.rvt) and click Send to LorraVel there.");
            return Result.Cancelled;
        }

        // In a 3D view, offer to send only what is visible. This is the same control Revit
        // uses: hide furniture or the site in the view and they are left out too. Measuring
        // a clean model keeps the Bill of Quantities worth pricing.
        var view3d = uiDoc.ActiveView as View3D;
        bool visibleOnly = false;
        // View templates are 3D views too, but they are not offered.
        if (view3d != null && !view3d.IsTemplate)
        {
            var pick = new TaskDialog("LorraVel")
            {
                MainInstruction = "What should LorraVel measure?",
                MainContent = "LorraVel measures walls, slabs, columns, beams, footings, roofs, " +
                              "stairs, doors, windows, railings, curtain walls and rooms.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                AllowCancellation = true,
            };
            pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                $"Only what is visible in this 3D view ({view3d.Name})",
                "Hide furniture, the site or anything you don't want measured before you send.");
            pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "The whole model");
            var pickResult = pick.Show();
            // Cancel or closing the dialog returns Cancelled before anything is exported.
            if (pickResult == TaskDialogResult.CommandLink1) visibleOnly = true;
            else if (pickResult != TaskDialogResult.CommandLink2) return Result.Cancelled;
        }

        var baseName = Safe(string.IsNullOrWhiteSpace(doc.Title) ? "Revit model" : doc.Title);
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorraVel", "From Revit");
        Directory.CreateDirectory(folder);

        // The name has minute resolution, so two sends in the same minute ask Revit for the same
        // name.
        var ifcName = $"{baseName}_{DateTime.Now:yyyy-MM-dd_HHmm}.ifc";
        var ifcPath = Path.Combine(folder, ifcName);

        var options = new IFCExportOptions
        {
            FileVersion = IFCVersion.IFC2x3CV2,
            // Base Quantities are what let the browser read wall, slab and column
            // areas and volumes, which is what the Bill of Quantities is built from.
            ExportBaseQuantities = true,
            // One wall in, one wall out, so a wall found in the web app can still be
            // opened in Revit by its Mark (LorraVel_Original in the IFC).
            WallAndColumnSplitting = false,
            // Space boundaries define rooms precisely, so room areas and what is in them
            // are exact rather than guessed from levels.
            SpaceBoundaryLevel = 1,
        };
        if (visibleOnly)
        {
            // Export only what is visible in the view, so furniture and other things hidden
            // there are left out. The space boundaries stay on, so the rooms are still exact.
            options.FilterViewId = view3d!.Id;
            options.AddOption("VisibleElementsOfCurrentView", "true");
            options.AddOption("ExportRoomsInView", "true");
        }
        options.AddOption("ExportIFCCommonPropertySets", "true");
        options.AddOption("ExportInternalRevitPropertySets", "false");
        options.AddOption("ExportPartsAsBuildingElements", "false");
        options.AddOption("Use2DRoomBoundaryForVolume", "false");

        bool ok;
        try
        {
            // Export writes files, so it must run inside a transaction. The transaction is
            // rolled back: nothing is changed in the model. This is Revit's standard way of
            // using IFC export from the API.
            using var tx = new Transaction(doc, "LorraVel: export IFC");
            tx.Start();
            ok = doc.Export(folder, ifcName, options);
            tx.RollBack();
        }
        catch (Exception ex)
        {
            TaskDialog.Show("LorraVel",
                $"Revit could not export the model to IFC:\n\n{ex.Message}\n\n" +
                "Check that IFC export works (File > Export > IFC) and try again.");
            return Result.Failed;
        }

        // Revit can append a number when a file with the same name already exists.
        if (!File.Exists(ifcPath))
        {
            // Takes the first file whose name starts with the export name, including one with a
            // number appended.
            var latest = Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(ifcName) + "*.ifc").FirstOrDefault();
            if (latest != null) ifcPath = latest;
        }
        // Checked after the fallback above, so a renamed file still counts. A false result from
        // Export fails even when a file was found.
        if (!ok || !File.Exists(ifcPath))
        {
            TaskDialog.Show("LorraVel",
                "Revit did not produce an IFC file. Check that IFC export works " +
                "(File > Export > IFC) and try again.");
            return Result.Failed;
        }

        // Shown below in MB: 5,242,880 bytes / 1,048,576 = 5.0 MB.
        var bytes = new FileInfo(ifcPath).Length;

        // Serve the file on 127.0.0.1 and open the browser on the handoff URL, so the
        // model is imported once the web app is on screen. With no port there is no handoff.
        LocalHandoff? handoff;
        string handoffNote;
        try
        {
            handoff = LocalHandoff.Serve(ifcPath, 45);
            // The name passed is the model name plus ".ifc", not the dated file name on disk.
            Browser.Open(Links.App + "?bim=" + Uri.EscapeDataString(handoff.BaseUrl) +
                         "&from=revit&name=" + Uri.EscapeDataString(baseName + ".ifc"));
            handoffNote = "LorraVel is opening in your browser with the model ready to import. " +
                          "If your browser asks, allow takeoff.example to reach apps on this device.";
        }
        catch (Exception ex)
        {
            // Without a handoff the app opens with no bim parameter, so nothing is imported
            // automatically.
            Browser.Open(Links.App);
            handoffNote = "LorraVel is opening in your browser, but the model could not be handed " +
                          $"over automatically ({ex.Message}). In LorraVel, click Import IFC and " +
                          "choose the file below.";
        }

        // Offer to show the file in its folder so it is easy to find.
        var done = new TaskDialog("LorraVel")
        {
            MainInstruction = "Model sent to LorraVel",
            MainContent = $"{handoffNote}\n\nIFC file: {Path.GetFileName(ifcPath)} ({bytes / 1_048_576.0:0.0} MB)\n" +
                          $"Saved in: {folder}",
            CommonButtons = TaskDialogCommonButtons.Close,
            FooterText = $"<a href=\"{Links.Help}\">How the LorraVel add-in works</a>",
        };
        done.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Show the IFC file in its folder");
        if (done.Show() == TaskDialogResult.CommandLink1)
        {
            // /select opens the folder with the file highlighted. The path is quoted so spaces in
            // it survive.
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{ifcPath}\""); }
            catch { /* showing the folder is a convenience, not required */ }
        }
        return Result.Succeeded;
    }

    /// <summary>A file name that Windows and the browser both accept.</summary>
    internal static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Trim().Trim('.');
        if (s.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        // Names longer than 80 characters are cut to 80, and a name that ends up empty falls back
        // to "Revit model". For example, " Tower: B.rvt " becomes "Tower_ B".
        return s.Length <= 80 ? (s.Length == 0 ? "Revit model" : s) : s[..80];
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class OpenCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        Browser.Open(Links.App);
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class HelpCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        Browser.Open(Links.Help);
        return Result.Succeeded;
    }
}

internal static class Browser
{
    public static void Open(string url)
    {
        // UseShellExecute must be true for a URL to open in the default browser. On .NET Core and
        // later its default is false.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}

/// <summary>
/// One model, handed to LorraVel in the browser on this computer and nothing else. The file
/// is served on 127.0.0.1 under a random 128-bit token: LorraVel opens the handoff URL, reads
/// /info and takes the file from /model.ifc. The file is plain IFC and already sits in a
/// visible folder on disk, so the handoff adds no secrecy of its own; the token only stops
/// another page guessing its way to it, which is why /info and /model.ifc both need it while
/// LorraVel itself stays allowed by CORS. The listener stops on its own when its time is up,
/// or when Revit shuts down.
/// </summary>
internal sealed class LocalHandoff
{
    private readonly TcpListener _listener;
    private readonly string _file;
    private readonly string _token;
    private readonly DateTime _until;
    private volatile bool _stopped;

    /// <summary>The handoff URL, e.g. http://127.0.0.1:19457/5f1c…</summary>
    public string BaseUrl { get; }

    /// <summary>
    /// Serves <paramref name="file"/> on 127.0.0.1 for <paramref name="minutes"/> minutes.
    /// Throws if no TCP port can be had, which the caller turns into a note that the file
    /// still sits in its folder for LorraVel's Import IFC picker. Every handoff is kept and
    /// stopped together when Revit shuts down.
    /// </summary>
    public static LocalHandoff Serve(string file, int minutes)
    {
        var h = new LocalHandoff(file, minutes);
        // Active holds every handoff served since the last StopAll, and Gate guards it.
        lock (Gate) Active.Add(h);
        return h;
    }

    public static void StopAll()
    {
        lock (Gate)
        {
            foreach (var h in Active) h.Stop();
            Active.Clear();
        }
    }

    private LocalHandoff(string file, int minutes)
    {
        _file = file;
        _until = DateTime.UtcNow.AddMinutes(minutes);
        // 16 random bytes give 32 lowercase hex characters, used as the first path segment.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _listener = new TcpListener(IPAddress.Loopback, 0); // port 0: the system picks a free one
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        BaseUrl = "http://127.0.0.1:" + port + "/" + _token;
        // A background thread never keeps the Revit process alive on its own.
        new Thread(Loop) { IsBackground = true, Name = "LorraVel handoff" }.Start();
    }

    private void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        try { _listener.Stop(); } catch { /* best effort */ }
    }

    private void Loop()
    {
        while (!_stopped && DateTime.UtcNow < _until)
        {
            try
            {
                // Polling Pending instead of blocking in AcceptTcpClient lets the loop notice Stop
                // and the deadline within about 80 ms.
                if (!_listener.Pending()) { Thread.Sleep(80); continue; }
                var client = _listener.AcceptTcpClient();
                // Each client runs on the thread pool, so a long download does not hold up
                // accepting the next connection.
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
            catch
            {
                // Stop closes the listener, which makes Pending or AcceptTcpClient throw; that is
                // the normal way out. Any other error waits 200 ms and the loop carries on until
                // the deadline.
                if (_stopped) break;
                Thread.Sleep(200);
            }
        }
        // Also reached when time runs out. Stop returns at once if it already ran, so a later call
        // from StopAll does nothing. The handoff stays in Active until StopAll clears it.
        Stop();
    }

    private static bool AllowedOrigin(string? o) =>
        !string.IsNullOrEmpty(o) && (o == Links.Site ||
            o.StartsWith("http://localhost:") ||
            o.StartsWith("http://127.0.0.1:"));

    private void Handle(TcpClient c)
    {
        using (c)
        {
            try
            {
                // A client has 10 s for each read of its request. Each write of the reply may take
                // up to 120 s, which leaves room for a large model.
                c.ReceiveTimeout = 10_000;
                c.SendTimeout = 120_000;
                var ns = c.GetStream();
                var head = ReadHead(ns);
                if (head == null) return;
                var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                var parts = lines[0].Split(' ');
                if (parts.Length < 2) return;
                var method = parts[0].ToUpperInvariant();
                // The query string is dropped, so "/token/info?x=1" still matches.
                var target = parts[1].Split('?')[0];
                string? origin = null;
                foreach (var line in lines)
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0 && line[..colon].Trim().Equals("Origin", StringComparison.OrdinalIgnoreCase))
                        origin = line[(colon + 1)..].Trim();
                }
                var extra = new StringBuilder();
                // Only an allowed origin is echoed back. Any other page gets no Allow-Origin
                // header, so the browser does not let it read the reply. Vary: Origin stops a
                // cache from giving one origin's answer to another.
                if (AllowedOrigin(origin))
                    extra.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\nVary: Origin\r\n");
                // Private Network Access preflights need this before a public site may reach
                // 127.0.0.1. It is sent on every response, OPTIONS included.
                extra.Append("Access-Control-Allow-Private-Network: true\r\n");

                // Any path, with or without the token, gets this answer. It carries no file data.
                if (method == "OPTIONS")
                {
                    Send(ns, "HTTP/1.1 204 No Content\r\n" + extra +
                             "Access-Control-Allow-Methods: GET, OPTIONS\r\n" +
                             "Access-Control-Allow-Headers: *\r\nAccess-Control-Max-Age: 600\r\n" +
                             "Content-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                // If the file has gone from disk, this falls through to the 404.
                // FileShare.ReadWrite lets the read go ahead while another program has the file
                // open.
                if (method == "GET" && target == "/" + _token + "/model.ifc" && File.Exists(_file))
                {
                    using var fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    Send(ns, "HTTP/1.1 200 OK\r\n" + extra +
                             "Content-Type: application/octet-stream\r\nContent-Length: " + fs.Length + "\r\n" +
                             "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
                    fs.CopyTo(ns, 65536);
                    return;
                }
                if (method == "GET" && target == "/" + _token + "/info")
                {
                    // Quotes are removed so the name cannot end the JSON string early. The size is
                    // read again on each request.
                    var meta = "{\"app\":\"revit\",\"name\":\"" + Path.GetFileName(_file).Replace("\"", "") +
                               "\",\"size\":" + new FileInfo(_file).Length + "}";
                    var body = Encoding.UTF8.GetBytes(meta);
                    Send(ns, "HTTP/1.1 200 OK\r\n" + extra +
                             "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n" +
                             "Connection: close\r\n\r\n");
                    ns.Write(body, 0, body.Length);
                    return;
                }
                // Also the answer for a wrong or missing token.
                Send(ns, "HTTP/1.1 404 Not Found\r\n" + extra + "Content-Length: 0\r\nConnection: close\r\n\r\n");
            }
            catch { /* one bad client must not end the handoff */ }
        }
    }

    private static string? ReadHead(NetworkStream ns)
    {
        var buf = new List<byte>(1024);
        int b;
        while (buf.Count < 16_384 && (b = ns.ReadByte()) != -1)
        {
            buf.Add((byte)b);
            var n = buf.Count;
            // The head ends at the first blank line (CR LF CR LF), and those four bytes are left
            // out of the returned text. Reading one byte at a time never takes anything past it.
            // Null comes back if the client closes first or sends 16,384 bytes with no blank line,
            // and the connection is then dropped without a reply.
            if (n >= 4 && buf[n - 4] == 13 && buf[n - 3] == 10 && buf[n - 2] == 13 && buf[n - 1] == 10)
                return Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4);
        }
        return null;
    }

    private static void Send(NetworkStream ns, string s)
    {
        var b = Encoding.ASCII.GetBytes(s);
        ns.Write(b, 0, b.Length);
    }

    private static readonly List<LocalHandoff> Active = new();
    private static readonly object Gate = new();
}

/// <summary>Where the add-in points people; change it here in one place.</summary>
internal static class Links
{
    public const string Site = "https://takeoff.example";
    public const string App = Site + "/app/";
    public const string Help = Site + "/plugins/";
}
