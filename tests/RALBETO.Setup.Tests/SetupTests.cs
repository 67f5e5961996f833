/*
 * Tests drive SetupWindow through its private controls, read by reflection, on one shared STA UI
 * thread, and also call SetupSecurity directly. Run posts window creation to that thread and
 * blocks the test thread until the window closes or 25 seconds pass, then rethrows any exception
 * that Guard captured. Network tests point the window at a loopback port via RALBETO_ENDPOINT:
 * either a ReleaseServer with a real package, or a TcpListener that never accepts. Because failure
 * and closed are static, overlapping Run calls would mix their results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests {
  /// <summary>
  /// Initialized on first use of the class; every window is created on this control's thread.
  /// </summary>
  private static readonly Control ui = StartUi();
  private static readonly ManualResetEvent closed = new ManualResetEvent(false);
  private static Exception failure;

  // One UI thread for every window: Mono posts each await's continuation to the first thread that ran Windows Forms.
  private static Control StartUi() {
    var ready = new ManualResetEvent(false);
    Control control = null;
    var thread = new Thread(() => {
      control = new Control();
      // Reading Handle creates the native handle on this thread, which BeginInvoke requires;
      // without it, BeginInvoke from the test thread would throw.
      var handle = control.Handle;
      ready.Set();
      // A message loop with no form runs forever; IsBackground keeps it from holding the test
      // process open.
      Application.Run();
    }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    ready.WaitOne();
    return control;
  }

  /// <summary>
  /// GetField returns null for an unknown or renamed field, which then fails here with a
  /// NullReferenceException.
  /// </summary>
  private static T Field<T>(SetupWindow window, string name) {
    return (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
  }

  private static void Guard(Action action) {
    // Setting closed ends Run's wait at once with this exception, instead of a 25-second timeout,
    // even though the window may still be open.
    try { action(); } catch (Exception error) { failure = error; closed.Set(); }
  }

  // Shows the window and fails, rather than hangs, when it stays open (behind a message box, say).
  private static void Run(Action<SetupWindow> shown) {
    failure = null;
    closed.Reset();
    ui.BeginInvoke((MethodInvoker)(() => {
      var window = new SetupWindow();
      window.FormClosed += delegate { closed.Set(); };
      window.Shown += delegate { Guard(() => shown(window)); };
      window.Show();
    }));
    Assert.True(closed.WaitOne(TimeSpan.FromSeconds(25)), "the setup window did not close");
    if (failure != null) throw failure;
  }

  private static string NewFolder() {
    return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
  }

  private static TcpListener Listen() {
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    // Port 0 lets the OS choose a free port. The resulting URL is the endpoint the network tests
    // expect the window to use.
    Environment.SetEnvironmentVariable("RALBETO_ENDPOINT", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api/desktop-update.php");
    return listener;
  }

  [Fact]
  public void OpensWithDefaultsAndIdleCancelCloses() {
    Run(window => {
      Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RALBETO"), Field<TextBox>(window, "path").Text);
      Assert.True(Field<CheckBox>(window, "shortcut").Checked);
      Assert.Equal("开始安装", ((Button)window.AcceptButton).Text);
      // Cancel while idle must close the window, since that is the only thing that ends Run.
      Field<Button>(window, "cancel").PerformClick();
    });
  }

  [Fact]
  public void InstallDownloadsVerifiesAndStartsUpdater() {
    var package = NewFolder();
    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RALBETO.Updater.exe"), Path.Combine(package, "RALBETO.Updater.exe"));
    var probe = Listen();
    var port = ((IPEndPoint)probe.LocalEndpoint).Port;
    // Stopping the probe frees the chosen port so ReleaseServer can bind the same number.
    probe.Stop();
    var target = Path.Combine(NewFolder(), "RALBETO");
    using (new ReleaseServer(port, "1.4.0", package)) {
      Run(window => {
        Field<TextBox>(window, "path").Text = target;
        // Run returns only when the window closes, so a successful install has to close it on its
        // own.
        Field<Button>(window, "install").PerformClick();
      });
    }
    var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALBETO", "Updates");
    string written = null;
    // The updater runs as its own process after the window closes, so this polls up to 100 times
    // at 100 ms, about 10 seconds. It matches on the second argument being target, so leftovers
    // from other runs under Updates are ignored.
    for (var tries = 0; written == null && tries < 100; tries++, Thread.Sleep(100)) {
      written = Directory.GetFiles(updates, "updater-args.txt", SearchOption.AllDirectories).FirstOrDefault(file => File.ReadAllLines(file)[1] == target);
    }
    Assert.NotNull(written);
    var cache = Path.GetDirectoryName(written);
    var self = Process.GetCurrentProcess();
    // The fourth and fifth arguments identify this process by id and UTC start ticks.
    // --desktop-shortcut appears because the shortcut box is checked by default.
    Assert.Equal(new[] { "--setup", target, cache, self.Id.ToString(), self.StartTime.ToUniversalTime().Ticks.ToString(), "--desktop-shortcut" }, File.ReadAllLines(written));
    Assert.True(File.Exists(Path.Combine(cache, "release.json")) && File.Exists(Path.Combine(cache, "request.json")));
    Directory.Delete(cache, true);
  }

  [Fact]
  public void CancelWhileFetchingKeepsWindowOpenAndReady() {
    // Connections queue without a reply, so the manifest request stays pending until cancelled.
    var silent = Listen();
    try {
      Run(window => {
        var status = Field<Label>(window, "status");
        Field<TextBox>(window, "path").Text = NewFolder();
        Field<Button>(window, "install").PerformClick();
        // The fetching message must already be set when PerformClick returns.
        Assert.Equal("正在获取最新版本…", status.Text);
        // The handler is subscribed before cancelling so it sees the retry message. BeginInvoke
        // defers the checks until the code that changed the text has returned; the second cancel,
        // now idle, closes the window and ends Run.
        status.TextChanged += delegate {
          if (status.Text == "下载已取消或连接超时，可以重试。") window.BeginInvoke((MethodInvoker)(() => Guard(() => {
            Assert.True(window.Visible && Field<Button>(window, "install").Enabled && Field<TextBox>(window, "path").Enabled);
            Field<Button>(window, "cancel").PerformClick();
          })));
        };
        Field<Button>(window, "cancel").PerformClick();
      });
    } finally {
      silent.Stop();
    }
  }

  [Fact]
  public void VerifyRefusesMalformedManifests() {
    Assert.Throws<IOException>(() => SetupSecurity.Verify(Encoding.UTF8.GetBytes("<html>")));
    // This hash is 64 characters long but 'g' isn't a hex digit, so only the digit check rejects
    // it.
    Assert.Throws<IOException>(() => SetupSecurity.Verify(Encoding.UTF8.GetBytes("{\"version\":\"1.4.0\",\"hash\":\"" + new string('g', 64) + "\",\"size\":10}")));
  }

  [Fact]
  public void PrepareRefusesWrongHashAndMissingUpdater() {
    var zip = Path.Combine(NewFolder(), "package.zip");
    // An empty folder yields an archive without the updater.
    ZipFile.CreateFromDirectory(NewFolder(), zip);
    var hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
    Assert.Throws<IOException>(() => SetupSecurity.Prepare(zip, NewFolder(), new SetupRelease { Hash = new string('0', 64) }));
    // The lowercase hash still matches, so this call passes the checksum and fails only on the
    // missing RALBETO.Updater.exe.
    var error = Assert.Throws<IOException>(() => SetupSecurity.Prepare(zip, NewFolder(), new SetupRelease { Hash = hash.ToLowerInvariant() }));
    Assert.Contains("RALBETO.Updater.exe", error.Message);
  }

  [Fact]
  public void SafePathRefusesPathUnderSymlink() {
    var folder = NewFolder();
    // Creates a symbolic link named folder-link that points at folder.
    Process.Start("ln", "-s " + folder + " " + folder + "-link").WaitForExit();
    // The real folder passes even though RALBETO under it doesn't exist yet.
    SetupSecurity.SafePath(Path.Combine(folder, "RALBETO"));
    Assert.Throws<IOException>(() => SetupSecurity.SafePath(Path.Combine(folder + "-link", "RALBETO")));
  }
}
