// Stand-in for the release server behind SetupWindow.Endpoint (desktop-update.php), which can't be reached here.
// Given a version and a folder, it zips the folder and answers on 127.0.0.1: GET /api/desktop-update.php with the
// manifest {"version","hash","size"} of that zip, ?package=<hash> with the zip, another hash with 404.
// Given no folder, nothing is published and the manifest request gets 204.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class ReleaseServer : IDisposable {
  private readonly HttpListener listener = new HttpListener();
  private readonly byte[] manifest;
  private readonly byte[] package;
  private readonly string hash;

  public ReleaseServer(int port, string version, string folder) {
    if (folder != null) {
      var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
      ZipFile.CreateFromDirectory(folder, zip);
      package = File.ReadAllBytes(zip);
      File.Delete(zip);
      using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
      manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { version, hash, size = package.LongLength }));
    }
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    new Thread(Serve) { IsBackground = true }.Start();
  }

  private void Serve() {
    try {
      while (true) {
        var context = listener.GetContext();
        var response = context.Response;
        var query = context.Request.QueryString["package"];
        var endpoint = context.Request.Url.AbsolutePath == "/api/desktop-update.php";
        var body = !endpoint ? null : query == null ? manifest : query == hash ? package : null;
        if (body != null) {
          response.ContentLength64 = body.Length;
          response.OutputStream.Write(body, 0, body.Length);
        } else response.StatusCode = endpoint && query == null ? 204 : 404;
        response.Close();
      }
    } catch (Exception) when (!listener.IsListening) { }
  }

  public void Dispose() {
    listener.Close();
  }

  private static void Main(string[] args) {
    using (new ReleaseServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null)) {
      Console.WriteLine("Release server on http://127.0.0.1:" + args[0] + "/api/desktop-update.php");
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
