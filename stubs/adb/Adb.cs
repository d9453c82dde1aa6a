// Stand-in for adb and the TVs behind it (not Google's adb). Each TV is a folder under $ADB_TVS, named by its
// USB serial or, for a network TV, by its IP address (serial IP:5555). Shell, push, install and uninstall run
// in /bin/sh inside that folder, after the Android commands of tv.sh; /sdcard is the folder's sdcard/.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace GlassInstaller;

internal static class AdbStub
{
    static readonly string Tvs = Environment.GetEnvironmentVariable("ADB_TVS") ?? ".";

    static int Main(string[] args)
    {
        string serial = null;
        if (args.Length > 2 && args[0] == "-s") { serial = args[1]; args = args.Skip(2).ToArray(); }
        switch (args.FirstOrDefault())
        {
            // Here start-server starts nothing, unlike adb, which starts its server.
            case "start-server":
                return 0;
            case "devices":
                Console.WriteLine("List of devices attached");
                var serials = Directory.GetDirectories(Tvs).Select(Path.GetFileName).Select(n => IsIp(n) ? n + ":5555" : n);
                foreach (var s in serials)
                    if (State(s) is string st) Console.WriteLine(s + "\t" + st);
                return 0;
            case "connect" when args.Length > 1:
                var ip = args[1].Split(':')[0];
                if (!IsIp(ip) || !Directory.Exists(Path.Combine(Tvs, ip)))
                {
                    Console.WriteLine($"failed to connect to '{args[1]}': Connection refused");
                    return 1;
                }
                File.WriteAllText(Path.Combine(Tvs, ip, "connected"), "");
                Console.WriteLine("connected to " + ip + ":5555");
                return 0;
        }

        // Without -s this stub finds no device, unlike adb, which uses the only attached one.
        var state = serial == null ? null : State(serial);
        if (state == null) { Console.Error.WriteLine($"error: device '{serial}' not found"); return 1; }
        if (args.FirstOrDefault() == "get-state") { Console.WriteLine(state); return 0; }
        if (state != "device") { Console.Error.WriteLine("error: device unauthorized."); return 1; }

        var line = args.FirstOrDefault() switch
        {
            "shell" => Sdcard(string.Join(" ", args.Skip(1))),
            "push" when args.Length == 3 => "_push " + Quote(args[1]) + " " + Quote(Sdcard(args[2])),
            "install" or "uninstall" when args.Length > 1 => "_" + args[0] + " " + Quote(args.Last()),
            _ => null,
        };
        if (line == null) { Console.Error.WriteLine("adb: usage: unknown command " + string.Join(" ", args)); return 1; }

        string script;
        using (var r = new StreamReader(typeof(AdbStub).Assembly.GetManifestResourceStream("tv.sh"))) script = r.ReadToEnd();
        var psi = new ProcessStartInfo("/bin/sh", "-c " + Quote(script + "\n" + line))
        {
            UseShellExecute = false, WorkingDirectory = Dir(serial),
        };
        using var p = Process.Start(psi);
        p.WaitForExit();
        return p.ExitCode;
    }

    // "device", "unauthorized", or null where adb has no such TV (a network TV only after connect).
    static string State(string serial)
    {
        var dir = Dir(serial);
        bool net = serial.Contains(":");
        if (!Directory.Exists(dir) || IsIp(Path.GetFileName(dir)) != net) return null;
        if (net && !File.Exists(Path.Combine(dir, "connected"))) return null;
        return File.Exists(Path.Combine(dir, "unauthorized")) ? "unauthorized" : "device";
    }

    static string Dir(string serial) => Path.Combine(Tvs, serial.Split(':')[0]);

    static bool IsIp(string s) => s.Count(c => c == '.') == 3 && IPAddress.TryParse(s, out _);

    static string Sdcard(string s) => s.Replace("/sdcard", "./sdcard");

    static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";
}
