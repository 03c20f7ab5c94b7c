using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// A small working replacement of the QUARENO document service, for running CybeNex.exe
// where the real service cannot be had. It answers only what CybeNex calls:
// document.edit_info and document.edit_file, with the one-time code in the header
// X-Quareno-Edit-Token.
//
// Usage: mono EcmService.exe DOCUMENTS [PREFIX]
// DOCUMENTS is laid out as <tenant id>/<folder>/.../<file>. At start every document gets a
// one-time code, and one line is printed per document: its relative path and its link.
internal static class EcmService
{
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static void Main(string[] args)
    {
        string documents = Path.GetFullPath(args[0]);
        string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/app/ws/rest/v1/";

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();

        // code -> path relative to DOCUMENTS, with "/" between the levels
        Dictionary<string, string> codes = new Dictionary<string, string>();
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            foreach (string file in Directory.GetFiles(documents, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(documents.Length + 1).Replace('\\', '/');
                byte[] bytes = new byte[32];
                random.GetBytes(bytes);
                string code = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                codes[code] = relative;
                Console.WriteLine(relative + "  cybenex://open?t=" + code);
            }
        }
        Console.WriteLine("listening on " + prefix);

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            using (HttpListenerResponse response = context.Response)
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Utf8))
                    body = reader.ReadToEnd();
                object action;
                ((Dictionary<string, object>)Json.DeserializeObject(body)).TryGetValue("action", out action);
                string relative;
                string code = context.Request.Headers["X-Quareno-Edit-Token"];
                if (code == null || !codes.TryGetValue(code, out relative))
                    Send(response, 403, "application/json", Refusal("Codul de deschidere lipsește sau nu este cunoscut."));
                else if ((string)action == "document.edit_info")
                    EditInfo(response, documents, relative);
                else if ((string)action == "document.edit_file")
                    EditFile(response, Path.Combine(documents, relative));
                else
                    Send(response, 400, "application/json", Refusal("Acțiunea „" + action + "” nu este cunoscută."));
            }
        }
    }

    static void EditInfo(HttpListenerResponse response, string documents, string relative)
    {
        string[] levels = relative.Split('/');
        string[] folders = new string[levels.Length - 2];
        Array.Copy(levels, 1, folders, 0, folders.Length);
        // The same relative path always has the same uuid; the version follows the file's changes.
        Guid uuid;
        using (MD5 md5 = MD5.Create())
            uuid = new Guid(md5.ComputeHash(Utf8.GetBytes(relative)));
        long version = File.GetLastWriteTimeUtc(Path.Combine(documents, relative)).Ticks / TimeSpan.TicksPerSecond;
        Send(response, 200, "application/json", Utf8.GetBytes(Json.Serialize(new Dictionary<string, object> {
            { "ok", true },
            { "data", new Dictionary<string, object> {
                { "tenant_id", long.Parse(levels[0]) },
                { "folders", folders },
                { "file_name", levels[levels.Length - 1] },
                { "uuid", uuid.ToString() },
                { "version", version } } } })));
    }

    static void EditFile(HttpListenerResponse response, string path)
    {
        // A document gone from disk is refused in a JSON body, with status 200.
        if (!File.Exists(path))
            Send(response, 200, "application/json", Refusal("Documentul nu mai există în QUARENO."));
        else
            Send(response, 200, "application/octet-stream", File.ReadAllBytes(path));
    }

    static byte[] Refusal(string message)
    {
        return Utf8.GetBytes(Json.Serialize(new Dictionary<string, object> {
            { "ok", false },
            { "error", new Dictionary<string, object> { { "message", message } } } }));
    }

    static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
