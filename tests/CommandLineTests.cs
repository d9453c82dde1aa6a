/*
 * Runs Installer.exe as a child process with one mode switch and an IP, then checks its exit code,
 * the TV folder's files and the installer log. The child inherits the ADB_TVS and XDG_DATA_HOME
 * variables that the Tvs field sets, so each test works on its own copy of the TVs. The tests
 * expect 0 for a finished job, 1 for a failed one and 2 for a TV that is not ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GlassInstaller.Tests;

// Installer.exe --install|--update|--remove IP, as users run it.
public class CommandLineTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets fresh TV folders.
    /// </summary>
    readonly Tvs tvs = new();
    /// <summary>
    /// Fire is the folder of a ready network TV; Media is the app's media folder inside that TV's
    /// files.
    /// </summary>
    const string Fire = "127.0.0.2", Media = "sdcard/Android/media/tv.glasshome";

    /// <summary>
    /// Blocks until the installer exits and returns its exit code; the program is taken from the
    /// test assembly's folder.
    /// </summary>
    static int Run(string args)
    {
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"), args) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void Install_makes_lucent_the_home_screen()
    {
        Assert.Equal(0, Run("--install " + Fire));
        var packages = tvs.Read(Fire, "packages");
        // Package lines read name, state, version code and version name, so code 120 and 1.2.0
        // mark the newly installed build.
        Assert.Contains("tv.glasshome enabled 120 1.2.0", packages);
        Assert.Contains("com.amazon.client.metrics disabled-user", packages);
        Assert.Contains("com.amazon.tv.launcher enabled", packages);
        // The backup lists exactly the two packages the install disabled, one per line, which
        // removal re-enables.
        Assert.Equal("com.amazon.client.metrics\ncom.amazon.device.crashmanager\n", tvs.Read(Fire, Media + ".backup/disabled.txt"));
        Assert.Equal("com.netflix.ninja\ncom.amazon.avod\n", tvs.Read(Fire, Media + "/apps.txt"));
        Assert.True(File.Exists(tvs.At(Fire, Media + "/wallpapers/blank.png")));
        Assert.Contains("secure enabled_accessibility_services tv.glasshome/tv.glasshome.Guard", tvs.Read(Fire, "settings"));
        Assert.Contains("tv.glasshome WRITE_SETTINGS allow", tvs.Read(Fire, "appops"));
        Assert.Contains("com.amazon.tv.launcher RUN_IN_BACKGROUND ignore", tvs.Read(Fire, "appops"));
        Assert.Equal("tv.glasshome/.Home", tvs.Read(Fire, "resumed").Trim());
        // Exactly one backup file lands in the local data folder, and it holds the TV's package
        // list.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(tvs.Home, "Sicherungen")));
        Assert.Contains("package:com.amazon.client.metrics", File.ReadAllText(backup));
    }

    [Fact]
    public void Update_replaces_an_older_lucent()
    {
        // An older build with version code 100 goes on the TV first, so the update has something
        // to replace.
        File.AppendAllText(tvs.At(Fire, "packages"), "tv.glasshome enabled 100 1.0.0\n");
        Assert.Equal(0, Run("--update " + Fire));
        Assert.Contains("tv.glasshome enabled 120 1.2.0", tvs.Read(Fire, "packages"));
        Assert.Contains("DONE Lucent ist auf dem neuesten Stand.", tvs.Log);
    }

    [Fact]
    public void Remove_brings_the_amazon_apps_back()
    {
        Assert.Equal(0, Run("--install " + Fire));
        // Removing right after installing must undo the install: no disabled packages, no backup
        // folder, no accessibility service, and the TV's own launcher in front again.
        Assert.Equal(0, Run("--remove " + Fire));
        var packages = tvs.Read(Fire, "packages");
        Assert.DoesNotContain("tv.glasshome", packages);
        Assert.DoesNotContain("disabled", packages);
        Assert.False(Directory.Exists(tvs.At(Fire, Media + ".backup")));
        Assert.DoesNotContain("enabled_accessibility_services", tvs.Read(Fire, "settings"));
        Assert.Equal("com.amazon.tv.launcher/.ui.HomeActivity_vNext", tvs.Read(Fire, "resumed").Trim());
    }

    [Fact]
    public void A_tv_that_is_not_ready_exits_2_with_the_reason()
    {
        Assert.Equal(2, Run("--install 127.0.0.9"));
        Assert.Contains("not ready: Unbekanntes System.", tvs.Log);
    }

    [Fact]
    public void A_newer_lucent_on_the_tv_fails_the_install()
    {
        // Version code 999 is higher than the installer's 120, so the install fails with exit 1
        // and the newer package stays.
        File.AppendAllText(tvs.At(Fire, "packages"), "tv.glasshome enabled 999 9.9.9\n");
        Assert.Equal(1, Run("--install " + Fire));
        Assert.Contains("FAILED Auf dem Fernseher ist schon eine neuere Lucent-Version.", tvs.Log);
        Assert.Contains("tv.glasshome enabled 999", tvs.Read(Fire, "packages"));
    }
}
