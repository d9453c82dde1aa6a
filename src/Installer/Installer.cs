/*
 * Unpacks a payload stored as manifest resources into a per-build folder under local application
 * data, then either runs one job from the command line or opens the window. Program holds state
 * read elsewhere: Home, Payload, and the version code and name from version.txt. Unpack must
 * therefore run before anything that uses Payload or Adb.Exe. A Job builds an ordered list of
 * weighted steps from its Mode, runs them in sequence, and reports progress through a callback;
 * each step drives the device through adb commands and shell lines sent via Sh. Remove mode undoes
 * what Install records in a backup folder beside the media folder on the device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GlassInstaller {
  static class Program {
    /// <summary>
    /// Home is created in Main before Unpack. Payload is null until Unpack sets it, so the
    /// AssemblyResolve handler and every Job depend on that order.
    /// </summary>
    public static string Home, Payload;
    /// <summary>
    /// Filled from version.txt by Unpack. GlassName falls back to the first field when the file has
    /// no tab.
    /// </summary>
    public static int GlassCode; public static string GlassName = "";
    [STAThread] static void Main() {
      Home = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lucent Installer")).FullName;
      // An unpack failure is fatal: the message box is shown and Main returns without installing
      // the resolver or starting either mode.
      try { Unpack(); } catch (Exception e) { MessageBox.Show("Die Dateien des Installers konnten nicht entpackt werden:\n" + e.Message, "Lucent Installer", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
      // Resolves missing assemblies by simple name from the unpacked folder. For example, a
      // request for "Foo, Version=..." looks for Payload\Foo.dll; returning null lets resolution
      // fail normally.
      AppDomain.CurrentDomain.AssemblyResolve += (s, e) => { string p = Path.Combine(Payload, new AssemblyName(e.Name).Name + ".dll"); return File.Exists(p) ? Assembly.LoadFrom(p) : null; };
      var args = Environment.GetCommandLineArgs();
      // Headless mode needs at least two arguments after the program path, the first starting with
      // "--", such as "--update" followed by an address. Environment.Exit hands Headless's code to
      // the caller: 0 done, 1 failed, 2 device not ready.
      if (args.Length >= 3 && args[1].StartsWith("--")) Environment.Exit(Headless(args[1].Substring(2), args[2]));
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      Open();
    }

    // Headless: runs one job from the command line and logs its progress.
    static int Headless(string what, string ip) {
      // Writes to the same installer.log as Job.Log, each line prefixed with a sortable local
      // timestamp.
      string log = Path.Combine(Home, "installer.log");
      Action<string> write = (m) => File.AppendAllText(log, DateTime.Now.ToString("s") + " " + m + Environment.NewLine);
      Adb.Run("start-server", 20000);
      var d = Scanner.Manual(ip);
      write("headless " + what + " " + ip + ": " + d.Name + " " + d.Kind + " glass=" + d.GlassCode);
      // Only a device reported as Kind.Ready is worked on; anything else returns 2 before a Job is
      // made.
      if (d.Kind != Kind.Ready) { write("not ready: " + d.Reason); return 2; }
      // Any word other than "update" or "remove" falls through to Install.
      var mode = what == "update" ? Mode.Update : what == "remove" ? Mode.Remove : Mode.Install;
      Job job = null; string last = "";
      // Headless jobs pass debloat true, which Job still drops unless the device is FireOs, and
      // filter false. The callback closes over job, which is assigned before Run can call it. It
      // logs a line only when the formatted text differs from the last one, so repeated reports
      // with the same rounded percentage and seconds add nothing to the log.
      job = new Job(d, mode, true, false, () => { var l = string.Format("{0}/{1} {2} {3:P0} left={4}s", job.StepNo, job.StepCount, job.Step, job.Progress, job.SecondsLeft); if (l != last) { last = l; write(l); } });
      job.Run();
      write((job.Done ? "DONE " : "FAILED ") + job.Message);
      return job.Done ? 0 : 1;
    }

    /// <summary>
    /// NoInlining keeps the Window reference out of Main's body, so the types it needs are loaded
    /// only when Open runs, after the AssemblyResolve handler is in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] static void Open() { Application.Run(new Window()); }

    static void Unpack() {
      var asm = Assembly.GetExecutingAssembly();
      var self = new FileInfo(asm.Location);
      // Key the folder on our own size and write time, so an updated build unpacks afresh.
      Payload = Path.Combine(Home, "app", self.Length.ToString("x") + "-" + self.LastWriteTimeUtc.Ticks.ToString("x"));
      // The marker is written only after every resource has been copied, so an interrupted unpack
      // leaves no marker and is redone in full on the next start.
      string marker = Path.Combine(Payload, ".complete");
      if (!File.Exists(marker)) {
        // Before a fresh unpack, the folders under app are deleted, including a partial one for
        // this build; a folder that can't be deleted is skipped silently.
        if (Directory.Exists(Path.Combine(Home, "app"))) foreach (var d in Directory.GetDirectories(Path.Combine(Home, "app"))) { try { Directory.Delete(d, true); } catch { } }
        foreach (string r in asm.GetManifestResourceNames().Where(n => n.StartsWith("payload/"))) {
          // Resource names after the "payload/" prefix become relative paths; for example,
          // "payload/wallpapers/a.jpg" goes to Payload\wallpapers\a.jpg.
          string rel = r.Substring("payload/".Length).Replace('/', Path.DirectorySeparatorChar);
          string dst = Path.Combine(Payload, rel);
          Directory.CreateDirectory(Path.GetDirectoryName(dst));
          using (var src = asm.GetManifestResourceStream(r)) using (var f = File.Create(dst)) src.CopyTo(f);
        }
        File.WriteAllText(marker, "ok");
      }
      Adb.Exe = Path.Combine(Payload, "adb.exe");
      // version.txt holds the code, optionally followed by a tab and a name. "42\t4.2" gives
      // GlassCode 42 and GlassName "4.2". A missing file or non-numeric first field throws into
      // Main's error box.
      var v = File.ReadAllText(Path.Combine(Payload, "version.txt")).Trim().Split('\t');
      GlassCode = int.Parse(v[0]); GlassName = v.Length > 1 ? v[1] : v[0];
    }
  }

  enum Mode { Install, Update, Remove }

  // All the work against one device; reports back through changed.
  class Job {
    public readonly Device Dev;
    public readonly Mode Mode;
    public readonly bool Debloat, Filter;
    /// <summary>
    /// Checked before each step and each Sh call, and passed into the longer adb runs; a cancel
    /// ends Run with Failed set.
    /// </summary>
    public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
    public string Step = "";
    public int StepNo, StepCount;
    public double Progress;
    /// <summary>
    /// Stays -1 until the first Report call gives an estimate.
    /// </summary>
    public int SecondsLeft = -1;
    public bool Done, Failed;
    public string Message = "";
    readonly Action changed;
    readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// Shared between InstallApk and its pulse thread, hence volatile.
    /// </summary>
    volatile bool finishedApk;

    public Job(Device dev, Mode mode, bool debloat, bool filter, Action changed) {
      // Debloat is kept only on FireOs devices.
      Dev = dev; Mode = mode; Debloat = debloat && dev.FireOs; Filter = filter; this.changed = changed;
    }

    // Each step has a weight; progress is reported within the current step.
    List<(string Name, double Weight, Action<Action<double>> Work)> steps;
    /// <summary>
    /// total is the sum of all step weights. before is the weight of the steps already finished, so
    /// before/total is the share done when a step starts.
    /// </summary>
    double total, before;
    /// <summary>
    /// Maps a step's own 0..1 fraction to overall progress and an estimate of seconds left, then
    /// notifies. Progress is capped at 0.99 so only Run's success path shows 100 %. Once more than
    /// 3 weight units are done, seconds per unit are measured and clamped to 0.4..3; before that,
    /// one second per unit is assumed. Example: total 50, before 20, weight 10, inStep 0.5 gives 25
    /// units and Progress 0.5. After 50 seconds the slope is 2, so SecondsLeft is 50.
    /// </summary>
    void Report(double inStep) {
      double w = steps[StepNo - 1].Weight;
      double inSteps = before + w * Math.Max(0, Math.Min(1, inStep));
      Progress = Math.Min(0.99, inSteps / total);
      double elapsed = clock.Elapsed.TotalSeconds;
      double slope = inSteps > 3 ? Math.Max(0.4, Math.Min(3, elapsed / inSteps)) : 1;
      SecondsLeft = (int)Math.Ceiling((total - inSteps) * slope);
      changed();
    }

    public void Run() {
      steps = new List<(string Name, double Weight, Action<Action<double>> Work)>();
      // Check runs first in every mode. Weights are relative shares of the total, and the install
      // step weighs more on FireOs devices.
      steps.Add(("Verbindung prüfen", 3, Check));
      if (Mode == Mode.Remove) {
        // Restore must run before Uninstall, because Uninstall deletes the backup folder that
        // Restore reads.
        steps.Add(("Amazon-Apps wieder einschalten", 12, Restore));
        steps.Add(("Lucent entfernen", 6, Uninstall));
      } else {
        // Backup, Clean, Content and AdFilter run only in Install mode. Update reinstalls the
        // package, reapplies permissions and starts it.
        if (Mode == Mode.Install) steps.Add(("Sicherung der App-Liste", 3, Backup));
        if (Debloat && Mode == Mode.Install) steps.Add(("Werbung und Tracking abschalten", 18, Clean));
        steps.Add((Mode == Mode.Update ? "Neue Version installieren" : "Lucent installieren", Dev.FireOs ? 22 : 15, InstallApk));
        if (Mode == Mode.Install) steps.Add(("Apps und Hintergrundbilder", 6, Content));
        steps.Add(("Home-Taste übernehmen", 5, Permissions));
        if (Filter && Mode == Mode.Install) steps.Add(("Werbefilter einrichten", 25, AdFilter));
        steps.Add(("Lucent starten", 6, Start));
      }
      total = steps.Sum(s => s.Weight);
      StepCount = steps.Count; clock.Start();
      try {
        for (int i = 0; i < steps.Count; i++) {
          Cancel.Token.ThrowIfCancellationRequested();
          StepNo = i + 1; Step = steps[i].Name; Report(0);
          steps[i].Work(Report);
          // before is advanced once a step returns, so the following Report(0) shows the finished
          // step at its full share.
          before += steps[i].Weight;
          Report(0);
        }
        Progress = 1; SecondsLeft = 0; Done = true;
        Message = Mode == Mode.Remove ? "Lucent wurde entfernt. Der Fernseher startet mit seiner normalen Startseite."
                : Mode == Mode.Update ? "Lucent ist auf dem neuesten Stand."
                : "Fertig. Lucent ist jetzt der Startbildschirm.";
      } catch (OperationCanceledException) {
        // A cancel leaves earlier steps in effect, and the message points to the remove mode.
        // Other exceptions are logged in full and only their message is shown.
        Failed = true; Message = "Abgebrochen. Bereits gemachte Schritte bleiben; „Entfernen“ macht alles rückgängig.";
      } catch (Exception e) { Failed = true; Message = e.Message; Log("FEHLER " + e); }
      // changed fires once more at the end, whether the job succeeded, failed or was cancelled.
      changed();
    }
    /// <summary>
    /// Write errors are swallowed, so logging can't fail a step.
    /// </summary>
    static void Log(string s) { try { File.AppendAllText(Path.Combine(Program.Home, "installer.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine); } catch { } }

    // ---- steps ----
    string Serial { get { return Dev.Serial; } }
    const string Media = "/sdcard/Android/media/tv.glasshome";

    /// <summary>
    /// Runs one shell line on this device, escaping double quotes so the whole line stays one
    /// quoted argument. It logs the command with its output and returns the trimmed output. The
    /// cancel check at its start lets every step stop between shell calls.
    /// </summary>
    string Sh(string cmd, int timeout = 30000) {
      Cancel.Token.ThrowIfCancellationRequested();
      var r = Adb.Run("-s " + Serial + " shell \"" + cmd.Replace("\"", "\\\"") + "\"", timeout, null, Cancel.Token);
      Log("[" + Serial + "] $ " + cmd + "\n" + r.Out);
      return r.Out.Trim();
    }

    void Check(Action<double> p) {
      // Network devices are connected first; USB devices skip the connect.
      if (!Dev.Usb) Adb.Run("connect " + Serial, 8000);
      string state = Adb.Run("-s " + Serial + " get-state", 8000).Out;
      if (state.Contains("unauthorized")) throw new Exception("Der Fernseher hat diesen PC noch nicht zugelassen. Bitte am Fernseher „Zulassen“ wählen.");
      // Any state other than exactly "device" fails here, for example "offline" or empty output.
      if (state != "device") throw new Exception("Keine Verbindung zum Fernseher. Ist er an und ADB-Debugging eingeschaltet?");
      // Wake the TV.
      Sh("input keyevent 224");
    }

    /// <summary>
    /// Creates the folder on each access if it is missing.
    /// </summary>
    string BackupDir { get { return Directory.CreateDirectory(Path.Combine(Program.Home, "Sicherungen")).FullName; } }

    void Backup(Action<double> p) {
      // The enabled-package list is saved locally, one file per run, named from the sanitised
      // device name and model plus the date and minute.
      string pkgs = Sh("pm list packages -e");
      File.WriteAllText(Path.Combine(BackupDir, Safe(Dev.Name) + "_" + Safe(Dev.Model) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".txt"), pkgs);
    }
    /// <summary>
    /// Keeps only letters, digits and hyphens, and null becomes "tv"; "Living Room" gives
    /// "LivingRoom".
    /// </summary>
    static string Safe(string s) { return new string((s ?? "tv").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()).Trim(); }

    void Clean(Action<double> p) {
      // One package per line; blank lines and lines starting with # are skipped.
      var wanted = File.ReadAllLines(Path.Combine(Program.Payload, "fireos-disable.txt")).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
      var installed = new HashSet<string>(Sh("pm list packages -e").Split('\n').Select(l => l.Trim().Replace("package:", "")));
      // Only packages currently enabled are attempted, so the record written below holds just what
      // this run changed.
      var todo = wanted.Where(installed.Contains).ToList();
      var done = new List<string>();
      if (todo.Count > 0) {
        // adb closes between commands, so a batch has to be one shell line. Ours have no quotes.
        var cmd = string.Join("; ", todo.Select(x => "pm disable-user --user 0 " + x + " >/dev/null 2>&1 && echo ok:" + x));
        Adb.Run("-s " + Serial + " shell \"" + cmd + "\"", 120000, line => { if (line.StartsWith("ok:")) { lock (done) done.Add(line.Substring(3).Trim()); p((double)done.Count / todo.Count); } }, Cancel.Token);
      }
      string f = Path.Combine(Path.GetTempPath(), "glass-disabled.txt");
      // The record is pushed to the device's backup folder, where Restore reads it back. It is
      // written and pushed even when empty.
      File.WriteAllLines(f, done);
      Adb.Run("-s " + Serial + " shell mkdir -p " + Media + ".backup", 8000);
      Adb.Run("-s " + Serial + " push \"" + f + "\" " + Media + ".backup/disabled.txt", 15000);
      // Background running for the stock launcher package is set to ignore; Restore sets it back
      // to allow on FireOs devices.
      Sh("cmd appops set com.amazon.tv.launcher RUN_IN_BACKGROUND ignore; cmd appops set com.amazon.tv.launcher RUN_ANY_IN_BACKGROUND ignore");
    }

    void InstallApk(Action<double> p) {
      string apk = Path.Combine(Program.Payload, "glasshome.apk");
      // Without a marker whole stretches of the run produced no output at all, which looks exactly like a freeze.
      var pulse = new Thread(() => { for (int i = 1; i < 30 && !finishedApk; i++) { Thread.Sleep(700); if (!finishedApk) p(Math.Min(0.92, i / 30.0)); } }); pulse.IsBackground = true;
      // The flag is cleared before the pulse starts. The pulse reports i/30 every 700 ms, capped
      // at 0.92, and stops once the flag is set. As a background thread, it can't keep the process
      // alive.
      finishedApk = false; pulse.Start();
      // -r replaces an existing install, and -g grants the runtime permissions the package
      // declares.
      var r = Adb.Run("-s " + Serial + " install -r -g \"" + apk + "\"", 180000, null, Cancel.Token);
      finishedApk = true;
      Log("[" + Serial + "] install: " + r.Out);
      // Known failure codes get their own messages; any other output without Success fails with
      // its last line.
      if (r.Out.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE")) throw new Exception("Auf dem Fernseher ist eine Lucent-Version mit anderem Schlüssel. Erst „Entfernen“, dann neu installieren.");
      if (r.Out.Contains("INSTALL_FAILED_VERSION_DOWNGRADE")) throw new Exception("Auf dem Fernseher ist schon eine neuere Lucent-Version.");
      if (!r.Out.Contains("Success")) throw new Exception("Installation fehlgeschlagen: " + r.Out.Split('\n').LastOrDefault());
    }

    void Content(Action<double> p) {
      // The shell prints fresh only when apps.txt is missing on the device. Otherwise the step
      // returns at once and leaves the existing lineup and wallpapers alone.
      if (Sh("[ -f " + Media + "/apps.txt ] || echo fresh") != "fresh") return; // keep the lineup on upgrade
      Sh("mkdir -p " + Media + "/wallpapers");
      // This list includes disabled packages too, unlike the -e lists used in other steps.
      var installed = new HashSet<string>(Sh("pm list packages").Split('\n').Select(l => l.Trim().Replace("package:", "")));
      // Keeps only the bundled entries installed on this device, in file order; nothing is pushed
      // if none match.
      var apps = File.ReadAllLines(Path.Combine(Program.Payload, "apps.txt")).Select(l => l.Trim()).Where(installed.Contains).ToList();
      if (apps.Count > 0) {
        var f = Path.Combine(Path.GetTempPath(), "glass-apps.txt"); File.WriteAllText(f, string.Join("\n", apps) + "\n");
        Adb.Run("-s " + Serial + " push \"" + f + "\" " + Media + "/apps.txt", 15000);
      }
      var wp = Directory.GetFiles(Path.Combine(Program.Payload, "wallpapers"));
      // Progress is the share of wallpaper files pushed so far.
      for (int i = 0; i < wp.Length; i++) { Adb.Run("-s " + Serial + " push \"" + wp[i] + "\" " + Media + "/wallpapers/" + Path.GetFileName(wp[i]), 30000, null, Cancel.Token); p((double)(i + 1) / wp.Length); }
    }

    void Permissions(Action<double> p) {
      // Take over the Home key.
      Sh("settings put secure enabled_accessibility_services tv.glasshome/tv.glasshome.Guard; settings put secure accessibility_enabled 1");
      // The home activity is set only on devices that aren't FireOs.
      if (!Dev.FireOs) Sh("cmd package set-home-activity tv.glasshome/.Home");
      Sh("settings put global alarm_manager_constants min_futurity=0");
      // Commands joined with ; run regardless of each other's outcome, and Sh's output isn't
      // checked here, so a refused grant doesn't fail the step.
      Sh("appops set tv.glasshome WRITE_SETTINGS allow; appops set tv.glasshome REQUEST_INSTALL_PACKAGES allow");
      Sh("pm grant tv.glasshome android.permission.WRITE_SECURE_SETTINGS; pm grant tv.glasshome android.permission.ACCESS_FINE_LOCATION");
      p(1);
    }

    void AdFilter(Action<double> p) {
      // The download and install are skipped when the filter package is already present; in that
      // case only its settings are reapplied.
      if (!Sh("pm list packages dnsfilter.android").Contains("dnsfilter.android")) {
        string cache = Path.Combine(Program.Home, "dnsfilter.apk");
        // A cached file is reused only when its SHA-256 matches the pinned hash; otherwise it is
        // fetched again.
        if (!File.Exists(cache) || Hash(cache) != AdFilterSha) {
          ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
          using (var wc = new WebClient()) {
            // The download percentage is halved, so the download fills the first half of the step,
            // with 100 % giving 0.5.
            wc.DownloadProgressChanged += (s, e) => p(e.ProgressPercentage / 200.0);
            var task = wc.DownloadFileTaskAsync("https://f-droid.org/repo/dnsfilter.android_1506103.apk", cache + ".part");
            // Polls every 200 ms so a cancel can abort the download. WaitAny returns -1 on timeout
            // and 0 once the task ends, which exits the loop.
            while (Task.WaitAny(new[] { task }, 200) < 0) { if (Cancel.IsCancellationRequested) { wc.CancelAsync(); Cancel.Token.ThrowIfCancellationRequested(); } }
            if (task.IsFaulted) throw new Exception("Werbefilter konnte nicht geladen werden (keine Internetverbindung?).");
          }
          // The download goes to a .part name and replaces the cache only after its hash matches,
          // so a broken download never becomes the cached file.
          if (Hash(cache + ".part") != AdFilterSha) { File.Delete(cache + ".part"); throw new Exception("Werbefilter-Download ist beschädigt, nicht installiert."); }
          File.Copy(cache + ".part", cache, true); File.Delete(cache + ".part");
        }
        var r = Adb.Run("-s " + Serial + " install -r \"" + cache + "\"", 120000, null, Cancel.Token);
        if (!r.Out.Contains("Success")) throw new Exception("Werbefilter konnte nicht installiert werden.");
        Adb.Run("-s " + Serial + " shell mkdir -p " + Media + ".backup", 8000);
        // The marker records that this installer added the filter, so Restore removes only a
        // filter it installed itself.
        Sh("echo 1 > " + Media + ".backup/filter-by-glass");
      }
      p(0.7);
      // Lets the filter start its VPN and makes it the always-on VPN, then launches it with one
      // monkey event and waits a fixed 3 s.
      Sh("appops set dnsfilter.android ACTIVATE_VPN allow; appops set dnsfilter.android AUTO_START allow; settings put secure always_on_vpn_app dnsfilter.android");
      Sh("monkey -p dnsfilter.android 1 >/dev/null 2>&1");
      Thread.Sleep(3000); p(1);
    }

    void Start(Action<double> p) {
      Sh("input keyevent 3");
      Sh("am start -n tv.glasshome/.Home");
      // Polls up to 12 times at 500 ms for the launcher to be the resumed activity. Progress
      // reaches at most 11/12 before, after about 6 s, the step throws with the app still
      // installed.
      for (int i = 0; i < 12; i++) { Thread.Sleep(500); p(i / 12.0); if (Sh("dumpsys activity activities | grep -m1 mResumedActivity").Contains("tv.glasshome")) return; }
      throw new Exception("Lucent ist installiert, hat sich aber nicht geöffnet. Einmal die Home-Taste drücken.");
    }

    void Restore(Action<double> p) {
      // cat's errors are discarded, so a missing record yields no packages and nothing is
      // re-enabled.
      var was = Sh("cat " + Media + ".backup/disabled.txt 2>/dev/null").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
      for (int i = 0; i < was.Count; i++) { Sh("pm enable " + was[i]); p((double)(i + 1) / was.Count); }
      if (Dev.FireOs) Sh("cmd appops set com.amazon.tv.launcher RUN_IN_BACKGROUND allow; cmd appops set com.amazon.tv.launcher RUN_ANY_IN_BACKGROUND allow");
      // The filter is removed only when the marker file holds exactly 1.
      if (Sh("cat " + Media + ".backup/filter-by-glass 2>/dev/null") == "1") { Sh("settings delete secure always_on_vpn_app"); Adb.Run("-s " + Serial + " uninstall dnsfilter.android", 30000); }
    }

    void Uninstall(Action<double> p) {
      Sh("settings delete secure enabled_accessibility_services");
      Adb.Run("-s " + Serial + " uninstall tv.glasshome", 60000, null, Cancel.Token);
      Sh("rm -rf " + Media + ".backup");
      Sh("input keyevent 3");
      p(1);
    }

    /// <summary>
    /// Pinned SHA-256 of the filter package, in the lowercase hex form that Hash returns.
    /// </summary>
    const string AdFilterSha = "3ddd0db322d1ca5fe950ea29dc1788af6e6581bb5f34694085fb4aa2e77b68ad";
    /// <summary>
    /// Hashes the file as a stream and formats the result as 64 lowercase hex digits without
    /// separators.
    /// </summary>
    static string Hash(string file) { using (var f = File.OpenRead(file)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
  }
}
