using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlassInstaller.Tests;

// A temp copy of stubs/tvs for the adb stand-in, and a temp local app data for the installer.
internal sealed class Tvs
{
    /// <summary>
    /// The Guid gives each instance its own folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lucent-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "Lucent Installer");
    public string Log => File.ReadAllText(Path.Combine(Home, "installer.log"));

    public Tvs()
    {
        Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tvs"), Path.Combine(Root, "tvs"));
        // Environment variables are shared by the whole process, so tests must not run in
        // parallel.
        Environment.SetEnvironmentVariable("ADB_TVS", Path.Combine(Root, "tvs"));
        // Log and Home expect the installer's folder under Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    public string At(string tv, string file) => Path.Combine(Root, "tvs", tv, file);
    public string Read(string tv, string file) => File.ReadAllText(At(tv, file));

    // The installer's start in this process: Program.Main's home folder and payload.
    public void Start()
    {
        Program.Home = Directory.CreateDirectory(Home).FullName;
        // Unpack is private and static and is reached by its name, so renaming it breaks Start.
        typeof(Program).GetMethod("Unpack", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }
}
