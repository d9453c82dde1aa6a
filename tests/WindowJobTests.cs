/*
 * Drives Scanner and Job directly in the test process, as the main window does, on fresh TV copies
 * from Tvs. The constructor's tvs.Start sets the installer's home folder and unpacks its payload
 * before any test runs. The cases cover the USB scan, the ad filter with and without a filter app
 * on the TV, cancelling between steps, and the system checks Inspect makes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GlassInstaller.Tests;

// The jobs that only the main window reaches, through the classes it joins.
public class WindowJobTests
{
    readonly Tvs tvs = new();

    public WindowJobTests() => tvs.Start();

    [Fact]
    public void Scan_lists_the_usb_tvs_with_their_reasons()
    {
        var status = new List<string>();
        var found = Scanner.Scan(CancellationToken.None, status.Add);
        // Only the two USB TVs are listed, in this order, because network TVs appear only after a
        // connect.
        Assert.Equal(new[] { "G070VM2011740B", "GN73UB0412" }, found.Select(d => d.Serial).ToArray());
        Assert.Equal(new[] { Kind.Unauthorized, Kind.TooOld }, found.Select(d => d.Kind).ToArray());
        Assert.Contains("„Immer zulassen“", found[0].Reason);
        Assert.Equal("Fire OS 6 ist zu alt. Lucent braucht Android 9 oder neuer (Fire OS 7 oder neuer).", found[1].Reason);
        Assert.Equal("Prüfe gefundene Geräte …", status.Last());
    }

    static Job Run(Device d, bool filter, System.Action<Job> changed = null)
    {
        Job job = null;
        // The callback reads the captured job variable, assigned before Run starts, so it sees the
        // running job; changed may be null.
        job = new Job(d, Mode.Install, true, filter, () => changed?.Invoke(job));
        job.Run();
        return job;
    }

    [Fact]
    public void Ad_filter_uses_the_dnsfilter_the_tv_has()
    {
        var job = Run(Scanner.Manual("127.0.0.3"), true);
        Assert.True(job.Done, job.Message);
        Assert.Contains("secure always_on_vpn_app dnsfilter.android", tvs.Read("127.0.0.3", "settings"));
        Assert.Contains("dnsfilter.android ACTIVATE_VPN allow", tvs.Read("127.0.0.3", "appops"));
        Assert.False(File.Exists(tvs.At("127.0.0.3", "sdcard/Android/media/tv.glasshome.backup/filter-by-glass")));
    }

    [Fact]
    public void Ad_filter_download_fails_cleanly_without_internet()
    {
        var job = Run(Scanner.Manual("127.0.0.2"), true);
        Assert.True(job.Failed);
        Assert.Equal("Werbefilter konnte nicht geladen werden (keine Internetverbindung?).", job.Message);
        Assert.DoesNotContain("dnsfilter", tvs.Read("127.0.0.2", "packages"));
    }

    [Fact]
    public void Cancel_stops_before_the_next_step()
    {
        // Cancelling when step 2 is reported makes the job fail before the app is installed.
        var job = Run(Scanner.Manual("127.0.0.2"), false, j => { if (j.StepNo == 2) j.Cancel.Cancel(); });
        Assert.True(job.Failed);
        Assert.StartsWith("Abgebrochen.", job.Message);
        Assert.DoesNotContain("tv.glasshome", tvs.Read("127.0.0.2", "packages"));
    }

    [Theory]
    [InlineData("ro.product.cpu.abilist=armeabi-v7a,armeabi", "ro.product.cpu.abilist=x86", "Unsupported", "Prozessor wird nicht unterstützt (x86).")]
    [InlineData("ro.opengles.version=196610", "ro.opengles.version=131072", "TooOld", "Die Grafik unterstützt kein OpenGL ES 3.")]
    [InlineData("feature:android.software.leanback", "feature:android.hardware.touchscreen", "Unsupported", "Das ist kein Fernseher")]
    public void Inspect_refuses_what_lucent_cannot_run_on(string line, string instead, string kind, string reason)
    {
        // Each case swaps one line in props or features, and Replace leaves the file without that
        // line unchanged.
        foreach (var file in new[] { "props", "features" })
            File.WriteAllText(tvs.At("127.0.0.3", file), tvs.Read("127.0.0.3", file).Replace(line, instead));
        // Manual inspects the TV again, so the changed line decides the kind and the reason.
        var d = Scanner.Manual("127.0.0.3");
        // Kinds are compared by name because the inline data are strings.
        Assert.Equal(kind, d.Kind.ToString());
        Assert.StartsWith(reason, d.Reason);
    }
}
