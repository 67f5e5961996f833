/*
 * A setup dialog that validates the chosen install folder, fetches a small release manifest, and
 * streams the package into a fresh per-run cache folder. The package is checked against the
 * manifest's size, then handed to SetupSecurity.Prepare before the updater in that folder is
 * started. The updater gets the target, the cache and this process's identity, and then this
 * window closes. The busy flag and the cancellation source link the Cancel button, the window
 * closing and the running install. On failure or cancel, the cache folder is removed and the form
 * is unlocked for a retry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class SetupWindow : InstallWindow {
  /// <summary>
  /// An environment variable, when set, overrides the built-in endpoint. Both the manifest request
  /// and the package request use this value.
  /// </summary>
  private static string Endpoint => Environment.GetEnvironmentVariable("RALBETO_ENDPOINT") ?? "https://console.product.example/api/desktop-update.php";
  private readonly TextBox path;
  private readonly Label status;
  private readonly InstallProgress progress;
  private readonly InstallButton install;
  private readonly InstallButton browse;
  private readonly InstallButton cancel;
  private readonly CheckBox shortcut;
  /// <summary>
  /// A new source is created for each install attempt and disposed in its finally block. The cancel
  /// and closing handlers only touch it while busy is true.
  /// </summary>
  private CancellationTokenSource cancellation;
  /// <summary>
  /// True only while InstallAsync is running. It makes Cancel abort the work instead of closing the
  /// window, and it blocks the window from closing.
  /// </summary>
  private bool busy;

  public SetupWindow() {
    path = new TextBox();
    status = new Label();
    progress = new InstallProgress();
    install = new InstallButton();
    browse = new InstallButton();
    cancel = new InstallButton();
    shortcut = new CheckBox();
    Text = "RALBETO · 安装";
    Heading("让桌面，从此合你心意。", "安装 RALBETO，开启你的个性化 Windows 工作空间。");
    Controls.Add(InstallTheme.Label("安装位置", 38, 216, 350, 26, 10, true));
    path.BorderStyle = BorderStyle.None;
    path.BackColor = InstallTheme.Surface;
    path.ForeColor = InstallTheme.Text;
    var pathPanel = new Panel { Left = 38, Top = 252, Width = 532, Height = 42, BackColor = InstallTheme.Surface, Padding = new Padding(12, 11, 12, 8) };
    path.Dock = DockStyle.Fill;
    path.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RALBETO");
    pathPanel.Controls.Add(path);
    Controls.Add(pathPanel);
    browse.Text = "浏览";
    browse.SetBounds(582, 250, 102, 44);
    browse.Click += delegate {
      using (var dialog = new FolderBrowserDialog { Description = "选择 RALBETO 安装目录", SelectedPath = path.Text }) if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
    };
    Controls.Add(browse);
    shortcut.Text = "添加桌面快捷方式";
    shortcut.Checked = true;
    shortcut.SetBounds(38, 310, 340, 26);
    Controls.Add(shortcut);
    progress.SetBounds(38, 365, 646, 7);
    Controls.Add(progress);
    status.SetBounds(38, 387, 646, 34);
    status.Text = "准备就绪 · 安装时将下载最新版本";
    status.ForeColor = InstallTheme.Muted;
    Controls.Add(status);
    install.Text = "开始安装";
    install.Primary = true;
    install.SetBounds(526, 451, 158, 42);
    install.Click += async delegate { await InstallAsync(); };
    Controls.Add(install);
    cancel.Text = "取消";
    cancel.SetBounds(412, 451, 102, 42);
    // While installing, this cancels the running token, which surfaces as
    // OperationCanceledException in InstallAsync. Otherwise it closes the window.
    cancel.Click += delegate {
      if (busy) cancellation.Cancel();
      else Close();
    };
    Controls.Add(cancel);
    var note = InstallTheme.Label("为当前用户安装", 38, 464, 350, 22, 9, false);
    note.ForeColor = InstallTheme.Muted;
    Controls.Add(note);
    AcceptButton = install;
    CancelButton = cancel;
    Shown += delegate { ActiveControl = install; };
    // Closing is refused while busy, and the work is cancelled instead. The success path clears
    // busy before calling Close, so that close goes through.
    FormClosing += delegate(object sender, FormClosingEventArgs e) {
      if (busy) {
        cancellation.Cancel();
        e.Cancel = true;
        status.Text = "正在取消下载…";
      }
    };
  }

  private async Task InstallAsync() {
    string cache = null;
    var succeeded = false;
    // A second click during a run is ignored.
    if (busy) return;
    busy = true;
    install.Enabled = browse.Enabled = path.Enabled = shortcut.Enabled = false;
    progress.Value = 0;
    // This is an overall limit of thirty minutes for the whole run, on top of any user cancel.
    cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
    var token = cancellation.Token;
    try {
      var target = Path.GetFullPath(path.Text.Trim());
      SetupSecurity.SafePath(target);
      // A bare drive such as C:\ equals its own path root, so it is rejected.
      if (target == Path.GetPathRoot(target)) throw new IOException("请选择单独的软件文件夹，不要选择磁盘根目录。");
      // A folder that already has entries is accepted only if it holds RALBETO.exe, which lets an
      // existing install be updated in place.
      if (Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length > 0 && !File.Exists(Path.Combine(target, "RALBETO.exe"))) throw new IOException("请选择空文件夹，或已有的 RALBETO 安装目录。");
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      // With redirects off, a 3xx reply is not followed and fails at EnsureSuccessStatusCode. The
      // infinite client timeout leaves all time limits to the tokens.
      using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
      http.Timeout = Timeout.InfiniteTimeSpan;
      progress.Indeterminate = true;
      status.Text = "正在获取最新版本…";
      byte[] manifestData;
      // The manifest fetch gets its own 30-second limit, linked to the overall token so a user
      // cancel still applies.
      using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token)) {
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        manifestData = await ReadManifest(http, linked.Token);
      }
      var release = SetupSecurity.Verify(manifestData);
      // A new GUID folder per run keeps runs apart, and it lets CreateNew below open the zip
      // without meeting an old file.
      cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALBETO", "Updates", "setup-" + Guid.NewGuid().ToString("N"));
      SetupSecurity.SafePath(cache);
      Directory.CreateDirectory(cache);
      File.WriteAllBytes(Path.Combine(cache, "release.json"), manifestData);
      progress.Indeterminate = false;
      status.Text = "正在下载 RALBETO " + release.Version + "…";
      var zip = Path.Combine(cache, "package.zip");
      using (var response = await http.GetAsync(Endpoint + "?package=" + release.Hash, HttpCompletionOption.ResponseHeadersRead, token)) {
        response.EnsureSuccessStatusCode();
        // A declared Content-Length must match the manifest size. A missing length is allowed
        // because the loop below counts the bytes.
        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new IOException("下载文件大小不匹配。");
        using (var remote = await response.Content.ReadAsStreamAsync())
        using (var output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true)) {
          var buffer = new byte[131072];
          var done = 0L;
          var timer = Stopwatch.StartNew();
          int count;
          while ((count = await remote.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
            done += count;
            // The download stops as soon as it goes past the expected size, before the extra chunk
            // is written.
            if (done > release.Size) throw new IOException("下载大小超出预期。");
            await output.WriteAsync(buffer, 0, count, token);
            if (timer.ElapsedMilliseconds > 100) {
              // The loop reaches this line only after at least one byte with done no greater than
              // Size, so Size is nonzero here. For example, 5 MB of 20 MB gives 25.
              progress.Value = (int)(done * 100 / release.Size);
              status.Text = "正在下载… " + (done / 1048576D).ToString("F1") + " / " + (release.Size / 1048576D).ToString("F1") + " MB";
              timer.Restart();
            }
          }
          // A stream that ends early fails here.
          if (done != release.Size) throw new IOException("下载未完成，请重试。");
        }
      }
      progress.Indeterminate = true;
      status.Text = "下载完成，正在验证文件…";
      await Task.Run(delegate { SetupSecurity.Prepare(zip, cache, release); }, token);
      token.ThrowIfCancellationRequested();
      var updater = Path.Combine(cache, "RALBETO.Updater.exe");
      using (var current = Process.GetCurrentProcess()) {
        var shortcutMode = shortcut.Checked ? "--desktop-shortcut" : "--start-menu-shortcut";
        // The process id and its start time in UTC ticks are paired, which singles out this exact
        // process even if the id is later reused. The same values are written to request.json and
        // passed as arguments.
        var request = new[] { "--setup", target, cache, current.Id.ToString(), current.StartTime.ToUniversalTime().Ticks.ToString(), shortcutMode };
        File.WriteAllText(Path.Combine(cache, "request.json"), new JavaScriptSerializer().Serialize(request));
        var argument = "--setup " + Quote(target) + " " + Quote(cache) + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " " + shortcutMode;
        using (var child = Process.Start(new ProcessStartInfo(updater, argument) { UseShellExecute = false, WorkingDirectory = cache })) {
          if (child == null) throw new IOException("无法启动安装器。");
        }
      }
      // succeeded keeps the cache folder for the updater. Clearing busy first lets the FormClosing
      // handler allow this Close.
      succeeded = true;
      busy = false;
      Close();
    } catch (OperationCanceledException) {
      status.Text = "下载已取消或连接超时，可以重试。";
    } catch (Exception error) {
      status.Text = "安装未完成，可重试。";
      MessageBox.Show(this, error.Message, "RALBETO 安装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    } finally {
      // The UI is unlocked on every path. The cache is deleted only when the run did not reach the
      // updater launch, and delete errors are ignored.
      busy = false;
      progress.Indeterminate = false;
      install.Enabled = browse.Enabled = path.Enabled = shortcut.Enabled = true;
      cancellation.Dispose();
      if (!succeeded && cache != null) {
        try { SetupSecurity.SafePath(cache); Directory.Delete(cache, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
    }
  }

  /// <summary>
  /// A trailing backslash is trimmed because, under Windows argument parsing, a backslash before
  /// the closing quote would escape that quote.
  /// </summary>
  private static string Quote(string text) {
    return "\"" + text.TrimEnd('\\') + "\"";
  }

  /// <summary>
  /// The manifest is read fully into memory, capped at 64 KiB, and read in 4 KiB chunks.
  /// </summary>
  private static async Task<byte[]> ReadManifest(HttpClient http, CancellationToken token) {
    using (var response = await http.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead, token)) {
      // A 204 reply means no release is available, so it is reported with its own message instead
      // of going on to EnsureSuccessStatusCode.
      if (response.StatusCode == HttpStatusCode.NoContent) throw new IOException("尚未发布可安装的软件版本，请稍后重试。");
      response.EnsureSuccessStatusCode();
      using (var remote = await response.Content.ReadAsStreamAsync())
      using (var output = new MemoryStream()) {
        var buffer = new byte[4096];
        int count;
        while ((count = await remote.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
          // The size is checked before writing, so output never holds more than 65536 bytes.
          if (output.Length + count > 65536) throw new IOException("发布信息过大。");
          output.Write(buffer, 0, count);
        }
        return output.ToArray();
      }
    }
  }
}
