using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// QUARENO eBS, the protocol handler behind the "Open in Word / Excel / PowerPoint"
// button of the ECM explorer.
//
// What it does with a call:
//  1. It checks the one-time code with QUARENO (action document.edit_info).
//     The code fixes WHAT may be opened; the link itself only wakes us up.
//  2. It fetches the current version of the document (action document.edit_file).
//  3. It writes it below C:\QUARENO\_ECM as <tenant>\<folders>\<file name>.
//     Office files get the document's uuid as a custom property. A differing
//     local copy is set aside and never overwritten (data safety).
//  4. It opens the local file in the program Windows has for its type.
internal static class CybeNex
{
    const string UserAgent = "QUARENO-ECM-Word-Helper/3.0 (Windows; .NET)";
    /// <summary>
    /// Both locations can be overridden through environment variables. Without them these defaults
    /// apply.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("QUARENO_ECM_ROOT") ?? @"C:\QUARENO\_ECM";
    static readonly string Service = Environment.GetEnvironmentVariable("QUARENO_ECM_SERVICE") ?? "https://app.ecm-portal.example/app/ws/rest/v1/";
    const string Title = "QUARENO eBS";

    // Where the Office add-in is missing, the download page is opened before
    // the document.
    const string DownloadPage = "https://ecm-portal.example/ro/download/#calculator";
    const string AddinKey = @"Software\Microsoft\Office\16.0\WEF\Developer";
    const string AddinValue = "QUARENO ECM";
    static readonly string[] OfficeExtensions = {
        ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt"
    };
    /// <summary>
    /// UTF-8 without a byte order mark, for the request body, the log and the rewritten package
    /// parts.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    const string CustomPart = "docProps/custom.xml";
    const string CustomType = "application/vnd.openxmlformats-officedocument.custom-properties+xml";
    const string CustomRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties";
    const string Fmtid = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

    // The custom property that carries the document's uuid inside the file.
    const string Mark = "QuarenoDocUuid";

    [System.Runtime.InteropServices.DllImport("Shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern uint AssocQueryString(uint flags, uint str, string assoc, string extra,
        [System.Runtime.InteropServices.Out] StringBuilder outText, ref uint outLength);

    [STAThread]
    static int Main(string[] args)
    {
        // Without an argument the link is "", and Open rejects it as having no valid code.
        string link = args.Length > 0 ? args[0] : "";
        // Installing the add-in calls us after registration.
        if (link == "--installed")
        {
            MessageBox.Show(
                "QUARENO eBS pentru Office a fost instalat.\n\n" +
                "Închideți Word, Excel și PowerPoint, dacă sunt deschise, și deschideți-le din nou: " +
                "în tabul Home apare butonul „QUARENO eBS”.\n\n" +
                "Din https://ecm-portal.example/app/ecm/explorer/, documentele se deschid acum direct în aplicația " +
                "lor: Word, Excel sau PowerPoint.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        try
        {
            Open(link);
            return 0;
        }
        catch (Exception ex)
        {
            // Logging can fail too (for example, Root not writable). That is swallowed so the
            // error box is still shown.
            try { Log("error: " + ex.GetType().Name + ": " + ex.Message); } catch { }
            MessageBox.Show(
                "Documentul nu a putut fi deschis.\n\n" + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // One line about every call that got past the link itself.
    static void Log(string text)
    {
        Directory.CreateDirectory(Root);
        File.AppendAllText(Path.Combine(Root, ".cybenex.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", Utf8);
    }

    static byte[] Call(string code, string action, out string contentType)
    {
        // This is process-wide and is set again before every request.
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Service);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = UserAgent;
        req.Timeout = 60000;
        // The one-time code travels in a header, not in the body.
        req.Headers["X-Quareno-Edit-Token"] = code;
        byte[] body = Utf8.GetBytes("{\"action\":\"" + action + "\",\"params\":{}}");
        try
        {
            // Without a connection the request stream already throws.
            using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                contentType = resp.ContentType ?? "";
                return ReadAll(resp.GetResponseStream());
            }
        }
        catch (WebException ex)
        {
            // Without an HTTP response (no connection, timeout) the user sees a connection
            // message. With one, error.message from the body is used, or the status code if the
            // body has another shape.
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            if (resp == null)
                throw new Exception("Serviciul QUARENO nu răspunde. Verifică legătura la internet. (" + ex.Message + ")");
            string message;
            try
            {
                Dictionary<string, object> err = Parse(ReadAll(resp.GetResponseStream()));
                message = (string)((Dictionary<string, object>)err["error"])["message"];
            }
            catch { message = "Serviciul a răspuns cu eroarea " + (int)resp.StatusCode + "."; }
            throw new Exception(message);
        }
    }

    static byte[] ReadAll(Stream s)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    static Dictionary<string, object> Parse(byte[] raw)
    {
        JavaScriptSerializer ser = new JavaScriptSerializer();
        // The serializer's default limit is 2,097,152 characters, which larger answers would
        // exceed.
        ser.MaxJsonLength = int.MaxValue;
        return (Dictionary<string, object>)ser.DeserializeObject(Utf8.GetString(raw));
    }

    static Dictionary<string, object> Answer(byte[] raw)
    {
        Dictionary<string, object> doc = Parse(raw);
        object okValue;
        // "ok" must be the JSON boolean true. A missing value, false or the string "true" all
        // count as a refusal.
        if (!doc.TryGetValue("ok", out okValue) || !(okValue is bool) || !(bool)okValue)
        {
            string message = "Serviciul a refuzat cererea.";
            object err;
            if (doc.TryGetValue("error", out err) && err is Dictionary<string, object>)
            {
                object m;
                if (((Dictionary<string, object>)err).TryGetValue("message", out m) && m != null)
                    message = m.ToString();
            }
            throw new Exception(message);
        }
        object data;
        if (doc.TryGetValue("data", out data) && data is Dictionary<string, object>)
            return (Dictionary<string, object>)data;
        // An answer without a data object yields an empty dictionary. Later key lookups then
        // throw, and Main reports that.
        return new Dictionary<string, object>();
    }

    // One folder/file name per segment, always: the folder structure comes
    // only from QUARENO.
    static string Safe(object segment)
    {
        // "." and ".." are invalid Windows names and are not allowed to turn
        // into folders here; a name that breaks down entirely becomes "_".
        string cleaned = Regex.Replace(Convert.ToString(segment), "[<>:\"/\\\\|?*\\x00-\\x1f]", "_").Trim().TrimEnd('.', ' ');
        // Examples: "a/b" becomes "a_b", " Offer. " becomes "Offer", and ".." or "..." trim down
        // to "" and become "_". Backslashes are replaced too, so one segment can never open a
        // deeper path.
        return (cleaned == "" || cleaned == "." || cleaned == "..") ? "_" : cleaned;
    }

    // C:\QUARENO\_ECM\<tenant>\<folder path from QUARENO>\<file name>.
    static string Place(Dictionary<string, object> info)
    {
        // The tenant folder is always a number. A tenant_id that Convert.ToInt64 cannot read
        // throws instead of naming a folder.
        string directory = Path.Combine(Root, Convert.ToInt64(info["tenant_id"]).ToString());
        // Each entry of "folders" becomes exactly one directory level, in the order the service
        // lists them.
        foreach (object f in (System.Collections.IEnumerable)info["folders"])
            directory = Path.Combine(directory, Safe(f));
        return Path.Combine(directory, Safe(info["file_name"]));
    }

    static string ReadEntry(ZipArchive zip, string name)
    {
        ZipArchiveEntry e = zip.GetEntry(name);
        if (e == null) return null;
        using (StreamReader r = new StreamReader(e.Open(), Utf8))
            return r.ReadToEnd();
    }

    /// <summary>
    /// The pattern matches the layout AddMark writes: the name attribute, then the lpwstr value
    /// with only whitespace between the tags.
    /// </summary>
    static bool HasMark(byte[] data, string uuid)
    {
        try
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                string custom = ReadEntry(zip, CustomPart);
                if (custom == null) return false;
                return Regex.IsMatch(custom,
                    "name=\"QuarenoDocUuid\"[^>]*>\\s*<vt:lpwstr>" + Regex.Escape(uuid) + "</vt:lpwstr>");
            }
        }
        catch (InvalidDataException) { return false; } // not a ZIP package
    }

    // A copy with the uuid as custom property. Word takes pid 2 in an empty
    // file; if the structure already has other entries, the mark gets the
    // next free pid behind them.
    static byte[] AddMark(byte[] data, string uuid)
    {
        using (ZipArchive input = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
        {
            string property =
                "<property fmtid=\"" + Fmtid + "\" pid=\"{pid}\" name=\"" + Mark + "\"><vt:lpwstr>" + uuid + "</vt:lpwstr></property>";

            Dictionary<string, string> replaced = new Dictionary<string, string>();
            string custom = ReadEntry(input, CustomPart);
            if (custom != null)
            {
                // A mark already there (also with the wrong uuid) is not kept:
                // the one expected by QUARENO wins.
                custom = Regex.Replace(custom,
                    "<property [^>]*name=\"" + Mark + "\"[^>]*>.*?</property>",
                    "", RegexOptions.Singleline);
                // next free pid, then before the closing tag
                int next = 1;
                // Example: with pids 2 and 5 present, next ends at 5 and the mark gets pid 6. With
                // no other properties, next stays 1 and the mark gets pid 2.
                foreach (Match m in Regex.Matches(custom, "pid=\"(\\d+)\""))
                    next = Math.Max(next, int.Parse(m.Groups[1].Value));
                // The closing Properties tag may carry a namespace prefix and must be the last
                // thing in the text. The new property goes just before it.
                Match closing = Regex.Match(custom, "</(\\w+:)?Properties>\\s*$");
                custom = custom.Substring(0, closing.Index)
                    + property.Replace("{pid}", (next + 1).ToString())
                    + custom.Substring(closing.Index);
                replaced[CustomPart] = custom;
            }
            else
            {
                // This branch runs only when the package had no custom.xml. Here the override and
                // relationship are appended to the existing content types and rels.
                replaced[CustomPart] =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">" +
                    property.Replace("{pid}", "2") + "</Properties>";
                // Word only picks up custom.xml with an own content type and relationship.
                replaced["[Content_Types].xml"] = ReadEntry(input, "[Content_Types].xml").Replace("</Types>",
                    "<Override PartName=\"/" + CustomPart + "\" ContentType=\"" + CustomType + "\"/></Types>");
                replaced["_rels/.rels"] = ReadEntry(input, "_rels/.rels").Replace("</Relationships>",
                    "<Relationship Id=\"rIdQuarenoCustom\" Type=\"" + CustomRel + "\" Target=\"" + CustomPart + "\"/></Relationships>");
            }

            // all other entries unchanged
            MemoryStream result = new MemoryStream();
            // leaveOpen is true because disposing the archive writes the central directory into
            // result. That is why ToArray is only called after this block.
            using (ZipArchive output = new ZipArchive(result, ZipArchiveMode.Create, true))
            {
                foreach (ZipArchiveEntry e in input.Entries)
                {
                    ZipArchiveEntry copy = output.CreateEntry(e.FullName, CompressionLevel.Optimal);
                    // Copied entries keep their timestamps; only the replaced parts get new
                    // content.
                    copy.LastWriteTime = e.LastWriteTime;
                    using (Stream ws = copy.Open())
                    {
                        string replacement;
                        if (replaced.TryGetValue(e.FullName, out replacement))
                        {
                            byte[] b = Utf8.GetBytes(replacement);
                            ws.Write(b, 0, b.Length);
                            // Parts that were present are removed here, so the loop below only
                            // adds parts that did not exist before.
                            replaced.Remove(e.FullName);
                        }
                        else
                        {
                            using (Stream rs = e.Open()) rs.CopyTo(ws);
                        }
                    }
                }
                // parts that were missing before
                foreach (KeyValuePair<string, string> n in replaced)
                {
                    ZipArchiveEntry e = output.CreateEntry(n.Key, CompressionLevel.Optimal);
                    // A new part takes the package's own date, not the clock: the same document
                    // marked twice gives the same bytes, and an unchanged copy is not set aside.
                    e.LastWriteTime = input.GetEntry("[Content_Types].xml").LastWriteTime;
                    using (Stream ws = e.Open())
                    {
                        byte[] b = Utf8.GetBytes(n.Value);
                        ws.Write(b, 0, b.Length);
                    }
                }
            }
            return result.ToArray();
        }
    }

    static void Open(string link)
    {
        // The code must be exactly 64 lowercase hex characters after "?t=" or "&t=". Uppercase or
        // shorter codes are rejected before any request is made.
        Match m = Regex.Match(link ?? "", "[?&]t=([0-9a-f]{64})");
        if (!m.Success)
            throw new Exception("Legătura nu conține un cod de deschidere valid.");
        string code = m.Groups[1].Value;
        string contentType;

        // What the code allows: tenant, folders, file name, uuid, version.
        Dictionary<string, object> info = Answer(Call(code, "document.edit_info", out contentType));

        // keep=1: a local copy that exists is reopened straight away,
        // without a download.
        if (Regex.IsMatch(link, "[?&]keep=1(&|$)"))
        {
            // Even with keep=1 the path comes from the checked edit_info answer, never from the
            // link.
            string local = Place(info);
            if (File.Exists(local))
            {
                Log("opened the local copy " + local + " (document " + info["uuid"] + ", keep)");
                OpenInLocalApp(local);
                return;
            }
        }

        // The current version straight from the service.
        byte[] raw = Call(code, "document.edit_file", out contentType);
        // A JSON body here carries the service's refusal instead of file bytes. Answer throws with
        // its message.
        if (contentType.StartsWith("application/json"))
            Answer(raw); // surfaces the error from QUARENO

        string fileName = Convert.ToString(info["file_name"]);
        string uuid = Convert.ToString(info["uuid"]);

        // Only OOXML files get the mark; other formats are left untouched.
        string ext = fileName.ToLowerInvariant();
        // The name is lowercased, so ".DOCX" counts as well. .doc, .xls and .ppt are not ZIP
        // packages and get no mark.
        if (ext.EndsWith(".docx") || ext.EndsWith(".xlsx") || ext.EndsWith(".pptx"))
        {
            // A file that already carries this uuid is left as the service sent it. Only a missing
            // or different mark makes AddMark rebuild the package.
            if (!HasMark(raw, uuid))
                raw = AddMark(raw, uuid);
        }
        // A differing local copy is set aside and never overwritten (data
        // safety). A file held open by Word cannot be set aside.
        string target = Place(info);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (File.Exists(target))
        {
            byte[] existing = File.ReadAllBytes(target);
            // With identical bytes nothing is written, and a copy already open in its program
            // stays untouched.
            if (!SameBytes(existing, raw))
            {
                // Example: "Offer.docx" is moved aside as "Offer (local yyyyMMdd-HHmmss).docx" in
                // the same folder.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string dir = Path.GetDirectoryName(target);
                string backup = Path.Combine(dir,
                    Path.GetFileNameWithoutExtension(target) + " (local " + stamp + ")" + Path.GetExtension(target));
                // A copy locked by another program makes File.Move throw IOException.
                try { File.Move(target, backup); }
                catch (IOException) { throw new Exception("Fișierul „" + Path.GetFileName(target) + "” este deschis în Word și diferă de cel din QUARENO. Închide-l în Word, apoi apasă din nou „Deschide în Word”."); }
                Log("kept local copy as " + backup);
                // The new version is written only after the old copy has been moved away.
                File.WriteAllBytes(target, raw);
            }
        }
        else File.WriteAllBytes(target, raw);
        object version;
        info.TryGetValue("version", out version);
        Log("opened " + target + " (document " + uuid + ", version " + version + ")");
        OpenInLocalApp(target);
    }

    // The program Windows opens the extension with, or null when there is
    // none (or only the "open with" dialog).
    static string ProgramFor(string ext)
    {
        // The size is counted in characters and is updated by the call.
        uint size = 1024;
        StringBuilder sb = new StringBuilder((int)size);
        // ASSOCSTR_EXECUTABLE (2), no flags.
        uint hr = AssocQueryString(0, 2, ext, null, sb, ref size);
        // A nonzero HRESULT or an empty result means no program is associated.
        if (hr != 0 || sb.Length == 0) return null;

        string command = sb.ToString();
        // OpenWith.exe is only the chooser dialog, and a path that does not exist cannot be
        // started. Both count as no program.
        if (command.EndsWith("OpenWith.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(command))
            return null;
        return command;
    }

    static bool AddinInstalled()
    {
        // Only the presence of the value counts, not its content.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinKey))
            return key != null && key.GetValue(AddinValue) != null;
    }

    // Hands the file to its program directly from disk; Windows decides which.
    static void OpenInLocalApp(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string command = ProgramFor(ext);
        if (command == null)
        {
            Log("no program for " + ext + ": " + path);
            MessageBox.Show(
                "Pe acest calculator nu este instalat sau asociat niciun program care deschide fișierele " +
                "„" + ext + "”.\n\nInstalează aplicația potrivită (de exemplu Microsoft Word pentru .docx, " +
                "Excel pentru .xlsx, PowerPoint pentru .pptx) sau asociază tipul de fișier din " +
                "Setări Windows › Aplicații › Aplicații implicite.\n\nFișierul a fost pus aici: " + path,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only Office extensions check for the add-in. The download page opens first, and the
        // document is still opened afterwards.
        if (Array.IndexOf(OfficeExtensions, ext) >= 0 && !AddinInstalled())
        {
            Log("QUARENO add-in not registered; download page opened (" + DownloadPage + ")");
            MessageBox.Show(
                "Extensia QUARENO eBS pentru Office nu este instalată în " + Path.GetFileNameWithoutExtension(command) + ".\n\n" +
                "Fără ea, modificările nu se pot salva ca versiune nouă în QUARENO. Se deschide acum " +
                "pagina de descărcare; după instalare, repornește aplicația Office.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true });
        }
        // Shell execution lets the Windows association pick the program for the path.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    static bool SameBytes(byte[] a, byte[] b)
    {
        // two SHA-256 of identical bytes agree
        using (SHA256 hash = SHA256.Create())
            return Convert.ToBase64String(hash.ComputeHash(a))
                == Convert.ToBase64String(hash.ComputeHash(b));
    }
}
