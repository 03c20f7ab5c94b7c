/*
 * Each test gets a fresh instance with its own temporary folder. Serve writes documents there,
 * starts the service from stubs/ over them and collects the link it prints for each document. Run
 * then starts CybeNex.exe with one such link, and passes the service address, a document root and
 * a private HOME to it through environment variables. While the program runs, Run presses Return
 * on every window titled QUARENO eBS and counts those windows, and after exit it reads the log
 * left at the root. Docx builds small Word packages to serve, Part, Property and Opened read back
 * what the program wrote, and Dispose stops the service and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Black-box tests: CybeNex.exe runs under Mono as a browser starts it, against the replacement
// service from stubs/ over documents each test writes. Results are what the program leaves
// under its root. All tests are in one class, so they run one after the other and the message
// boxes of one never meet another's.
public class CybeNexTests : IDisposable
{
    static readonly DirectoryInfo Output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)); // bin/<configuration>/net10.0
    /// <summary>
    /// Five levels up from bin/&lt;configuration&gt;/net10.0 under tests/CybeNex.Tests is the top
    /// folder, from which both src/bin and stubs/EcmService/bin are found.
    /// </summary>
    static readonly string Top = Path.GetFullPath(Path.Combine(Output.FullName, "../../../../.."));
    /// <summary>
    /// Names the build folder, so that the tests run the same configuration of CybeNex.exe and of
    /// the service as their own.
    /// </summary>
    static readonly string Configuration = Output.Parent.Name;

    /// <summary>
    /// Holds the served documents, the home, the roots and the associations file of one test;
    /// Dispose deletes all of it.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("cybenex-tests").FullName;
    readonly string documents;
    /// <summary>
    /// Set by Serve; Run uses serviceUrl unless a test passes another address, and Dispose kills
    /// the process only if Serve started one.
    /// </summary>
    Process service;
    string serviceUrl;

    // Xvfb resets, and refuses connections for a moment, each time its last client leaves. The
    // tests hold one connection for the whole run, so that no program meets a reset.
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string display);
    /// <summary>
    /// Opened once, when the class is first used, and never closed; null makes Xlib take the
    /// display from the DISPLAY variable.
    /// </summary>
    static readonly IntPtr Display = XOpenDisplay(null);

    public CybeNexTests()
    {
        // A zero handle means no X server could be reached, so every test fails here rather than
        // later in xdotool.
        Assert.NotEqual(IntPtr.Zero, Display);
        documents = Path.Combine(temp, "documents");
    }

    public void Dispose()
    {
        // Waiting after Kill lets the service exit before the documents folder it serves is
        // deleted.
        if (service != null) { service.Kill(); service.WaitForExit(); }
        Directory.Delete(temp, true);
    }

    // Writes the documents (relative path, bytes), starts the service over them on a free port
    // and returns the link it printed for each.
    Dictionary<string, string> Serve(params (string Path, byte[] Bytes)[] files)
    {
        foreach (var f in files)
        {
            // Creates every folder level of the relative path, for example 7/a:b/Oferte for
            // 7/a:b/Oferte/Oferta.docx.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(documents, f.Path)));
            File.WriteAllBytes(Path.Combine(documents, f.Path), f.Bytes);
        }
        serviceUrl = "http://127.0.0.1:" + FreePort() + "/app/ws/rest/v1/";
        // The service starts its listener before it prints anything, so once the line starting
        // with "listening on " is read, it accepts requests.
        service = Process.Start(new ProcessStartInfo("mono") {
            ArgumentList = { Path.Combine(Top, "stubs/EcmService/bin", Configuration, "net48/EcmService.exe"), documents, serviceUrl },
            RedirectStandardOutput = true });
        var links = new Dictionary<string, string>();
        for (string line; !(line = service.StandardOutput.ReadLine()).StartsWith("listening on ");)
            links[line.Split("  ")[0]] = line.Split("  ")[1];
        return links;
    }

    /// <summary>
    /// Gets an unused loopback port by binding to port 0 and reading back the port the system
    /// assigned.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Runs the program with the link, closing its message boxes until it exits. Returns its exit
    // code, the number of boxes and the lines of its log.
    (int Exit, int Boxes, string[] Log) Run(string link, string root, string associations = null, bool addin = false, string service = null)
    {
        // One home serves every run of a test, so a registry value written for addin stays for the
        // later runs of that test.
        string home = Path.Combine(temp, "home");
        if (addin)
        {
            // Mono keeps its emulated registry as files under HOME/.mono/registry; this writes a
            // value named QUARENO ECM under the current user's Office 16.0 wef/developer key.
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/office/16.0/wef/developer");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"QUARENO ECM\" type=\"string\">1</value></values>");
        }
        var start = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(Top, "src/bin", Configuration, "net48/CybeNex.exe"), link } };
        start.Environment["QUARENO_ECM_ROOT"] = root;
        start.Environment["QUARENO_ECM_SERVICE"] = service ?? serviceUrl;
        start.Environment["HOME"] = home;
        // Removed so that a value from the test's own environment never reaches the program; it is
        // set only when a test passes associations.
        start.Environment.Remove("SHLWAPI_ASSOCIATIONS");
        if (associations != null)
        {
            start.Environment["SHLWAPI_ASSOCIATIONS"] = Path.Combine(temp, "associations");
            File.WriteAllText(Path.Combine(temp, "associations"), associations);
        }
        // Window ids go into a set, because one box can still be found over several polls before
        // it closes and must be counted once.
        var boxes = new HashSet<string>();
        using (Process program = Process.Start(start))
        {
            // Every 200 ms while the program runs, each window whose name is exactly QUARENO eBS
            // is sent Return.
            while (!program.WaitForExit(200))
                foreach (string id in Xdotool("search", "--name", "^QUARENO eBS$").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    Xdotool("key", "--window", id, "Return");
                    boxes.Add(id);
                }
            // Read only after exit; with no log the result is an empty array, so the log checks
            // then match nothing.
            string log = Path.Combine(root, ".cybenex.log");
            return (program.ExitCode, boxes.Count, File.Exists(log) ? File.ReadAllLines(log) : new string[0]);
        }
    }

    static string Xdotool(params string[] args)
    {
        var start = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        using (Process p = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so xdotool never blocks writing into a
            // full pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    /// <summary>
    /// Builds a minimal docx with stored entries: content types, package relationships and an empty
    /// body. When custom is given it becomes the inner XML of docProps/custom.xml, which no
    /// override or relationship points to.
    /// </summary>
    static byte[] Docx(string custom = null)
    {
        var parts = new Dictionary<string, string> {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>",
            ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
            ["word/document.xml"] = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body/></w:document>" };
        if (custom != null)
            parts["docProps/custom.xml"] = "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">" + custom + "</Properties>";
        var result = new MemoryStream();
        // The archive is disposed before ToArray, so that its central directory has been written
        // to the stream.
        using (var zip = new ZipArchive(result, ZipArchiveMode.Create))
            foreach (var p in parts)
                using (var w = new StreamWriter(zip.CreateEntry(p.Key, CompressionLevel.NoCompression).Open()))
                    w.Write(p.Value);
        return result.ToArray();
    }

    static string Part(string package, string name)
    {
        using (var zip = ZipFile.OpenRead(package))
        using (var r = new StreamReader(zip.GetEntry(name).Open()))
            return r.ReadToEnd();
    }

    /// <summary>
    /// pid and name are written as given, so that tests can decide which pids the program must
    /// leave alone.
    /// </summary>
    static string Property(string pid, string name, string value)
    {
        return "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"" + pid + "\" name=\"" + name + "\"><vt:lpwstr>" + value + "</vt:lpwstr></property>";
    }

    // The log's "opened PATH (document UUID, version V)" line: its path and uuid.
    static (string Path, string Uuid) Opened(string[] log)
    {
        // The lines are joined and matched in multiline mode so that ^ and $ fit a single log
        // line; the two space-separated fields before the double space come first.
        Match m = Regex.Match(string.Join("\n", log), @"^\S+ \S+  opened (.*) \(document ([0-9a-f-]{36}), version \d+\)$", RegexOptions.Multiline);
        return (m.Groups[1].Value, m.Groups[2].Value);
    }

    [Fact]
    public void Installed_ShowsOneBoxAndExitsZero()
    {
        // --installed needs no service or document; it must show exactly one box and exit 0.
        var r = Run("--installed", Path.Combine(temp, "root"));
        Assert.Equal((0, 1), (r.Exit, r.Boxes));
    }

    [Fact]
    public void OpenDocx_WritesMarkedPackageUnderTenantAndFolders()
    {
        byte[] sent = Docx();
        var links = Serve(("7/a:b/Oferte/Oferta.docx", sent));
        string root = Path.Combine(temp, "root");
        var r = Run(links["7/a:b/Oferte/Oferta.docx"], root);

        // The colon of the served folder a:b becomes an underscore in the local path.
        string local = Path.Combine(root, "7", "a_b", "Oferte", "Oferta.docx");
        var opened = Opened(r.Log);
        Assert.Equal((0, local), (r.Exit, opened.Path));
        // A package with no custom properties gets the mark as pid 2, with the uuid the log
        // reports.
        Assert.Contains(Property("2", "QuarenoDocUuid", opened.Uuid), Part(local, "docProps/custom.xml"));
        Assert.Contains("<Override PartName=\"/docProps/custom.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.custom-properties+xml\"/>", Part(local, "[Content_Types].xml"));
        Assert.Contains("Target=\"docProps/custom.xml\"", Part(local, "_rels/.rels"));
        // Only the body is compared, since the program rewrites the content types and the
        // relationships.
        using (var zip = new ZipArchive(new MemoryStream(sent)))
            Assert.Equal(new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd(), Part(local, "word/document.xml"));
    }

    [Fact]
    public void Marking_TakesNextFreePid_KeepsMarkedPackageAndOtherFilesAsSent()
    {
        // With pids 2 and 5 taken, the mark must get 6, one past the highest, and not 3 or 4.
        string others = Property("2", "Client", "A") + Property("5", "Proiect", "B");
        var links = Serve(("1/Pids.docx", Docx(others)), ("1/Marked.docx", Docx()), ("1/Note.txt", Encoding.UTF8.GetBytes("notă")));

        Run(links["1/Pids.docx"], Path.Combine(temp, "a"));
        string custom = Part(Path.Combine(temp, "a/1/Pids.docx"), "docProps/custom.xml");
        Assert.Contains(others, custom);
        Assert.Matches("pid=\"6\" name=\"QuarenoDocUuid\"", custom);

        // The service's file already carries the uuid that edit_info gives: it is kept byte for byte.
        string uuid = Opened(Run(links["1/Marked.docx"], Path.Combine(temp, "b")).Log).Uuid;
        byte[] marked = Docx(Property("2", "QuarenoDocUuid", uuid));
        // The service reads the file again on each edit_file, so replacing it changes what the
        // next run downloads without restarting the service.
        File.WriteAllBytes(Path.Combine(documents, "1/Marked.docx"), marked);
        Run(links["1/Marked.docx"], Path.Combine(temp, "c"));
        Assert.Equal(marked, File.ReadAllBytes(Path.Combine(temp, "c/1/Marked.docx")));

        Run(links["1/Note.txt"], Path.Combine(temp, "d"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(documents, "1/Note.txt")), File.ReadAllBytes(Path.Combine(temp, "d/1/Note.txt")));
    }

    [Fact]
    public void Keep_ReopensLocalCopyWithoutDownload_OrDownloadsWhenThereIsNone()
    {
        var links = Serve(("3/Dosar/Plan.txt", Encoding.UTF8.GetBytes("v1")));
        string root = Path.Combine(temp, "root"), local = Path.Combine(root, "3/Dosar/Plan.txt");
        Run(links["3/Dosar/Plan.txt"], root);
        // Changing the served copy lets the next run show whether it downloaded again.
        File.WriteAllText(Path.Combine(documents, "3/Dosar/Plan.txt"), "v2");

        // keep=1 is added to the link's query: with a local copy present, v1 must stay and the log
        // must say that the local copy was reopened.
        var r = Run(links["3/Dosar/Plan.txt"] + "&keep=1", root);
        Assert.Equal("v1", File.ReadAllText(local));
        Assert.Contains(r.Log, l => l.Contains("  opened the local copy " + local + " (document "));

        // A new root has no local copy, so keep=1 still downloads v2.
        Run(links["3/Dosar/Plan.txt"] + "&keep=1", Path.Combine(temp, "fresh"));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(temp, "fresh/3/Dosar/Plan.txt")));
    }

    [Fact]
    public void DataSafety_SameBytesLeaveOneFile_DifferingLocalCopyIsMovedAside()
    {
        var links = Serve(("2/Oferta.docx", Docx()));
        string root = Path.Combine(temp, "root"), folder = Path.Combine(root, "2");
        Run(links["2/Oferta.docx"], root);
        byte[] opened = File.ReadAllBytes(Path.Combine(folder, "Oferta.docx"));
        Thread.Sleep(2000); // a later clock must not make the marked package differ
        Run(links["2/Oferta.docx"], root);
        // The second run gets unchanged bytes and must not leave a second file.
        Assert.Equal(new[] { "Oferta.docx" }, Directory.GetFiles(folder).Select(Path.GetFileName));

        // A local edit makes the copies differ, so the next run moves it aside under a name with
        // eight digits, a dash and six digits, and writes the served version.
        File.WriteAllText(Path.Combine(folder, "Oferta.docx"), "schimbat local");
        Run(links["2/Oferta.docx"], root);
        string copy = Directory.GetFiles(folder).Single(f => f != Path.Combine(folder, "Oferta.docx"));
        Assert.Matches(@"^Oferta \(local \d{8}-\d{6}\)\.docx$", Path.GetFileName(copy));
        Assert.Equal("schimbat local", File.ReadAllText(copy));
        Assert.Equal(opened, File.ReadAllBytes(Path.Combine(folder, "Oferta.docx")));
    }

    [Fact]
    public void Errors_ShowTheBoxExitOneAndLogTheReason()
    {
        var links = Serve(("4/Gone.txt", Encoding.UTF8.GetBytes("x")));
        // Nothing listens on this port, so requests to it are refused.
        string nowhere = "http://127.0.0.1:" + FreePort() + "/app/ws/rest/v1/";
        // Deleted after Serve, so the code is still known to the service but edit_file finds no
        // file and refuses with status 200.
        File.Delete(Path.Combine(documents, "4/Gone.txt"));
        // Uppercase hex and a 63-character code are rejected before the service is reached, hence
        // the address where nothing listens; an unknown 64-character lowercase code reaches the
        // service and gets its 403 refusal.
        var cases = new[] {
            ("cybenex://open?t=" + new string('A', 64), nowhere, "Legătura nu conține un cod de deschidere valid."),
            ("cybenex://open?t=" + new string('a', 63), nowhere, "Legătura nu conține un cod de deschidere valid."),
            ("cybenex://open?t=" + new string('a', 64), serviceUrl, "Codul de deschidere lipsește sau nu este cunoscut."),
            (links["4/Gone.txt"], nowhere, "Serviciul QUARENO nu răspunde."),
            (links["4/Gone.txt"], serviceUrl, "Documentul nu mai există în QUARENO.") };
        for (int i = 0; i < cases.Length; i++)
        {
            // Each case gets its own root, so no case reads another case's log.
            var r = Run(cases[i].Item1, Path.Combine(temp, "root" + i), service: cases[i].Item2);
            Assert.Equal((1, 1), (r.Exit, r.Boxes));
            Assert.Contains(r.Log, l => l.Contains("  error: ") && l.Contains(cases[i].Item3));
        }
    }

    [Fact]
    public void HandOff_WarnsWithoutProgram_ChecksTheAddinForOfficeFiles()
    {
        var links = Serve(("5/Raport.docx", Docx()));
        // The associations line maps .docx to /bin/sh, so that the program finds a program for the
        // file.
        string link = links["5/Raport.docx"], program = ".docx /bin/sh\n";

        // Without an associations file the program still exits 0 and logs that no program handles
        // .docx.
        var r = Run(link, Path.Combine(temp, "none"));
        Assert.Equal(0, r.Exit);
        Assert.Contains(r.Log, l => l.EndsWith("  no program for .docx: " + Path.Combine(temp, "none/5/Raport.docx")));

        // A program is found, but with no add-in value in the registry the download page is opened
        // in its place.
        r = Run(link, Path.Combine(temp, "noaddin"), program);
        Assert.Contains(r.Log, l => l.EndsWith("  QUARENO add-in not registered; download page opened (https://ecm-portal.example/ro/download/#calculator)"));
        Assert.DoesNotContain(r.Log, l => l.Contains("no program for"));

        r = Run(link, Path.Combine(temp, "addin"), program, addin: true);
        Assert.Contains(r.Log, l => l.Contains("  opened "));
        Assert.DoesNotContain(r.Log, l => l.Contains("add-in not registered") || l.Contains("no program for"));
    }
}
