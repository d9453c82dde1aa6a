/*
 * Finds TVs on the local network and sorts each one into a readiness Kind for installing an
 * Android app over adb. Scan runs an SSDP multicast search and a port-5555 sweep in parallel, both
 * writing into one dictionary keyed by IP. It then merges adb's own device list. Devices that have
 * a Serial are probed over adb by Inspect, and the rest are guessed from their maker, model, OS
 * and name text by Classify. Inspect clears Serial and falls back to Classify when adb does not
 * report the state "device". The returned list is ordered by the Kind enum's declaration order,
 * then by Name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GlassInstaller;

/// <summary>
/// Fields are filled step by step by SSDP, the sweep, the adb list, Inspect and Classify. Id is the
/// dictionary key: an IP address, or a serial number for USB devices.
/// </summary>
internal sealed class Device
{
    public string Id, Serial;            // Serial nur bei angeschlossenem ADB: "IP:5555" oder USB-Seriennummer
    public Kind Kind;
    public bool FireOs, Usb;
    public int Sdk, GlassCode;           // GlassCode = gerade installierte Version
    public string Ip = "", Name = "", Maker = "", Model = "", Os = "", Reason = "", GlassName = "";
}

// Reihenfolge = Sortierung der Liste: bereite Fernseher zuerst.
internal enum Kind { Ready, Unauthorized, NeedsAdb, TooOld, Unsupported }

internal static class Scanner
{
    /// <summary>
    /// Matched as substrings of the combined lowercase text in Classify. Any hit that comes after
    /// the non-Android checks marks the device NeedsAdb.
    /// </summary>
    static readonly string[] AndroidMakers =
    {
        "amazon", "google", "sony", "tcl", "philips", "hisense", "xiaomi", "nvidia",
        "sharp", "toshiba", "panasonic", "skyworth", "chromecast", "android", "metz",
        "grundig", "nokia", "realme", "oneplus", "motorola", "jvc", "thomson",
    };

    // ---------------- Scan: ADB bereits verbundene Geräte + SSDP + IP-Durchscan ---------------

    public static List<Device> Scan(CancellationToken cancel, Action<string> status)
    {
        var found = new ConcurrentDictionary<string, Device>();   // Schlüssel = IP

        status("Suche Fernseher im Netzwerk …");
        var ssdp = Task.Run(() => Ssdp(found, cancel));
        var sweep = Task.Run(() => Sweep(found, cancel));
        // WaitAll with a timeout stops waiting after 15 s without cancelling the tasks. The scan
        // then goes on with whatever the dictionary holds at that point.
        Task.WaitAll(new[] { ssdp, sweep }, 15000);

        // ADB-Geräte einsammeln (die sind verbindbar, auch wenn SSDP sie nicht findet)
        foreach (var line in Adb.Run("devices", 8000).Out.Split('\n').Skip(1))
        {
            // Each line has the form serial, whitespace, state. Skip(1) drops the header, and
            // lines with fewer than two tokens, such as the trailing blank line, are ignored.
            var parts = line.Trim().Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0].StartsWith("emulator")) continue;
            bool usb = !parts[0].Contains(":");
            var ip = usb ? parts[0] : parts[0].Split(':')[0];
            var d = found.GetOrAdd(ip, _ => new Device { Id = ip });
            d.Serial = parts[0];
            d.Usb = usb;
            if (!usb) d.Ip = ip;
        }

        // bekannte Android-Geräte granular prüfen, parallel
        var todo = found.Values.Where(d => d.Serial != null).ToList();
        status(todo.Count > 0 ? "Prüfe gefundene Geräte …" : "Keine Geräte mit ADB gefunden");
        // At most six devices are probed at once. Each probe makes several adb calls, each with
        // its own timeout.
        Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = 6 }, Inspect);

        // Geräte ohne ADB-Verbindung nach Hersteller und System einordnen
        foreach (var d in found.Values.Where(d => d.Serial == null))
            Classify(d);

        // Unsupported entries with no name and no maker are dropped. Example: a swept host whose
        // get-state is not "device" goes through Classify with empty text, becomes Unsupported,
        // and keeps Name "", so it disappears.
        return found.Values
            .Where(d => d.Kind != Kind.Unsupported || !string.IsNullOrEmpty(d.Name) || !string.IsNullOrEmpty(d.Maker))
            .OrderBy(d => d.Kind).ThenBy(d => d.Name).ToList();
    }

    public static Device Manual(string ip)
    {
        // Network access on port 5555 is assumed. Usb stays false, so Inspect runs connect first.
        var d = new Device { Id = ip, Ip = ip, Serial = ip + ":5555" };
        Inspect(d);
        return d;
    }

    public static void Inspect(Device d)
    {
        // The result of connect is ignored; the get-state answer alone decides what happens next.
        if (!d.Usb) Adb.Run("connect " + d.Serial, 8000);
        var state = Adb.Run("-s " + d.Serial + " get-state", 6000).Out.Trim();
        // Serial is kept here and no properties are read, so Maker, Sdk and Os stay as they were.
        if (state.Contains("unauthorized"))
        {
            d.Kind = Kind.Unauthorized;
            d.Reason = "Am Fernseher die Frage „USB-Debugging zulassen?“ mit „Immer zulassen“ bestätigen.";
            if (string.IsNullOrEmpty(d.Name)) d.Name = "Android-Gerät";
            return;
        }
        // This covers any other state, including empty output or the timeout marker text. Clearing
        // Serial makes the device count as one without adb, which is then judged by its text.
        if (state != "device")
        {
            d.Serial = null;
            Classify(d);
            return;
        }

        // All queries run in one shell call so that each output line maps to a position: 0 maker,
        // 1 model, 2 SDK, 3 ABI list, 4 GLES version, 5 release, 6 device name, 7 count of
        // leanback or fire_tv features, then the package dump lines. This mapping holds only while
        // each command prints exactly one line. P returns "" past the end.
        var props = Adb.Shell(d.Serial,
            "getprop ro.product.manufacturer; getprop ro.product.model; getprop ro.build.version.sdk; "
            + "getprop ro.product.cpu.abilist; getprop ro.opengles.version; getprop ro.build.version.release; "
            + "settings get global device_name; pm list features | grep -cE 'leanback|fire_tv'; "
            + "dumpsys package tv.glasshome | grep -m2 -E 'versionCode|versionName'", 15000)
            .Split('\n').Select(s => s.Trim()).ToArray();
        string P(int i) => i < props.Length ? props[i] : "";

        d.Maker = Cap(P(0));
        d.Model = P(1);
        // A failed parse leaves 0, and an SDK of 0 later makes the device TooOld.
        int.TryParse(P(2), out d.Sdk);
        var abi = P(3);
        // ro.opengles.version holds the major version in the high 16 bits, e.g. 196610 = 0x30002 =
        // 3.2. A missing value parses as 0 and skips the GLES check.
        int.TryParse(P(4), out var gl);
        var rel = P(5);
        var dname = P(6);
        // grep -c prints a count, so 0 means no TV feature is listed.
        int.TryParse(P(7), out var leanback);
        // Fire OS is decided from the manufacturer name alone.
        d.FireOs = d.Maker.Equals("Amazon", StringComparison.OrdinalIgnoreCase);
        d.Os = d.FireOs ? FireOsName(d.Sdk) : "Android " + rel;
        // settings prints "null" when the name is unset, so that text is treated as absent.
        if (!string.IsNullOrEmpty(dname) && dname != "null") d.Name = dname;
        if (string.IsNullOrEmpty(d.Name))
            d.Name = d.FireOs ? "Fire TV" : d.Maker + " " + d.Model;

        // The regex searches the whole joined output, so the position of the dump lines does not
        // matter. Without a match GlassCode is 0 and GlassName is empty.
        var ver = Regex.Match(string.Join(" ", props), @"versionCode=(\d+)");
        var vname = Regex.Match(string.Join(" ", props), @"versionName=(\S+)");
        d.GlassCode = ver.Success ? int.Parse(ver.Groups[1].Value) : 0;
        d.GlassName = vname.Success ? vname.Groups[1].Value : "";

        // Prüfung: SDK, ABI, GLES 3, leanback
        if (d.Sdk < 28) { d.Kind = Kind.TooOld; d.Reason = d.Os + " ist zu alt. Lucent braucht Android 9 oder neuer (Fire OS 7 oder neuer)."; return; }
        // The ABI list must contain armeabi-v7a. For example, a list of only arm64-v8a fails, and
        // that first entry is shown in the reason.
        if (!abi.Contains("armeabi-v7a")) { d.Kind = Kind.Unsupported; d.Reason = "Prozessor wird nicht unterstützt (" + abi.Split(',').FirstOrDefault() + ")."; return; }
        // 0x30000 encodes GLES 3.0, so 0x20000 (2.0) fails.
        if (gl > 0 && gl < 0x30000) { d.Kind = Kind.TooOld; d.Reason = "Die Grafik unterstützt kein OpenGL ES 3."; return; }
        if (leanback == 0) { d.Kind = Kind.Unsupported; d.Reason = "Das ist kein Fernseher (Handy oder Tablet). Lucent ist für TVs gebaut."; return; }

        d.Kind = Kind.Ready;
        d.Reason = "";
    }

    /// <summary>
    /// For example, SDK 30 or more gives 8, 28–29 gives 7, 25–27 gives 6, and anything lower gives
    /// 5.
    /// </summary>
    static string FireOsName(int sdk) => sdk >= 30 ? "Fire OS 8" : sdk >= 28 ? "Fire OS 7" : sdk >= 25 ? "Fire OS 6" : "Fire OS 5";

    /// <summary>
    /// The first matching branch wins. The non-Android systems are therefore checked before the
    /// maker list, and the Hisense branch applies only when "android" is absent from the text. The
    /// \b anchors keep "lg" from matching inside longer words.
    /// </summary>
    static void Classify(Device d)
    {
        var all = (d.Maker + " " + d.Model + " " + d.Os + " " + d.Name).ToLowerInvariant();
        if (all.Contains("tizen") || all.Contains("samsung"))
        { d.Kind = Kind.Unsupported; d.Os = "Tizen"; d.Reason = "Samsung-Fernseher laufen mit Tizen. Tizen kann keine Android-Apps ausführen, Lucent lässt sich dort nicht installieren. Ein Fire TV Stick am HDMI-Anschluss geht."; }
        else if (all.Contains("webos") || all.Contains("lg electronics") || Regex.IsMatch(all, @"\blg\b"))
        { d.Kind = Kind.Unsupported; d.Os = "webOS"; d.Reason = "LG-Fernseher laufen mit webOS. webOS kann keine Android-Apps ausführen, Lucent lässt sich dort nicht installieren. Ein Fire TV Stick am HDMI-Anschluss geht."; }
        else if (all.Contains("roku"))
        { d.Kind = Kind.Unsupported; d.Os = "Roku OS"; d.Reason = "Roku kann keine Android-Apps ausführen."; }
        else if (all.Contains("vidaa") || (all.Contains("hisense") && !all.Contains("android")))
        { d.Kind = Kind.Unsupported; d.Os = "VIDAA"; d.Reason = "Dieser Hisense-Fernseher läuft mit VIDAA und kann keine Android-Apps ausführen."; }
        else if (AndroidMakers.Any(m => all.Contains(m)))
        {
            d.Kind = Kind.NeedsAdb;
            // "fire" also counts, so a friendly name alone can select the Fire OS instructions.
            bool amazon = all.Contains("amazon") || all.Contains("fire");
            d.Os = amazon ? "Fire OS" : "Android TV / Google TV";
            d.Reason = amazon
                ? "ADB-Debugging einschalten: Einstellungen › Mein Fire TV › Entwickleroptionen › ADB-Debugging. Fehlen die Entwickleroptionen: Mein Fire TV › Info › 7× auf den Gerätenamen drücken."
                : "ADB-Debugging einschalten: Einstellungen › System › Info › 7× auf „Android TV OS-Build“ drücken. Dann Einstellungen › System › Entwickleroptionen › USB-Debugging (und Netzwerk-Debugging, falls vorhanden) einschalten.";
        }
        else { d.Kind = Kind.Unsupported; d.Reason = "Unbekanntes System. Lucent läuft nur auf Fire TV und Android TV / Google TV."; }
        // The name falls back to maker and model, which may still be "" and lead to the entry
        // being dropped in Scan.
        if (string.IsNullOrEmpty(d.Name)) d.Name = (d.Maker + " " + d.Model).Trim();
    }

    /// <summary>
    /// Only the first character is uppercased; the rest stays unchanged.
    /// </summary>
    static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

    // ---------------- Netz: eigene IPv4-Adressen ---------------------------------------------

    static IEnumerable<IPAddress> LocalNetworks()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var name = (nic.Description + nic.Name).ToLowerInvariant();
            if (name.Contains("virtual") || name.Contains("vpn") || name.Contains("hyper-v") || name.Contains("vmware") || name.Contains("wsl")) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = a.Address.GetAddressBytes();
                bool isPrivate = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
                if (isPrivate) yield return a.Address;
            }
        }
    }

    static void Sweep(ConcurrentDictionary<string, Device> found, CancellationToken cancel)
    {
        var ips = new List<string>();
        foreach (var net in LocalNetworks())
        {
            var b = net.GetAddressBytes();
            for (int i = 1; i < 255; i++)
                if (i != b[3]) ips.Add($"{b[0]}.{b[1]}.{b[2]}.{i}");
        }
        // Distinct removes duplicates when two interfaces share the same first three octets. Up to
        // 96 probes run at once.
        Parallel.ForEach(ips.Distinct(), new ParallelOptions { MaxDegreeOfParallelism = 96, CancellationToken = cancel }, ip =>
        {
            // Any host with port 5555 open gets a Serial and is probed later by Inspect.
            if (Open(ip, 5555, 500))
            {
                var d = found.GetOrAdd(ip, _ => new Device { Id = ip, Ip = ip });
                d.Serial = ip + ":5555";
            }
        });
    }

    /// <summary>
    /// Returns false when the connect does not finish within ms or when it throws, for example when
    /// the connection is refused.
    /// </summary>
    static bool Open(string ip, int port, int ms)
    {
        try
        {
            using var c = new TcpClient();
            return c.ConnectAsync(ip, port).Wait(ms) && c.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// For each local address, sends M-SEARCH requests for four search targets to the SSDP
    /// multicast group and listens for 3 s. The 400 ms receive timeout raises a SocketException
    /// that is swallowed, so the loop can recheck the deadline and cancellation.
    /// </summary>
    static void Ssdp(ConcurrentDictionary<string, Device> found, CancellationToken cancel)
    {
        var responders = new ConcurrentDictionary<string, string>();  // ip → LOCATION
        var servers = new ConcurrentDictionary<string, string>();     // ip → SERVER-Zeile
        foreach (var net in LocalNetworks().ToList())
        {
            try
            {
                using var u = new UdpClient(new IPEndPoint(net, 0));
                u.Client.ReceiveTimeout = 400;
                var dst = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                foreach (var st in new[] { "urn:dial-multiscreen-org:service:dial:1", "urn:schemas-upnp-org:device:MediaRenderer:1",
                                           "urn:samsung.com:device:RemoteControlReceiver:1", "urn:lge-com:service:webos-second-screen:1" })
                {
                    var msg = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                    u.Send(msg, msg.Length, dst);
                }
                var end = DateTime.UtcNow.AddSeconds(3);
                while (DateTime.UtcNow < end && !cancel.IsCancellationRequested)
                {
                    try
                    {
                        var ep = new IPEndPoint(IPAddress.Any, 0);
                        var txt = Encoding.ASCII.GetString(u.Receive(ref ep));
                        var ip = ep.Address.ToString();
                        var loc = Regex.Match(txt, @"(?im)^location:\s*(\S+)");
                        var srv = Regex.Match(txt, @"(?im)^server:\s*(.+)$");
                        // Only the first LOCATION per IP is kept. SERVER lines from several
                        // replies are joined with spaces.
                        if (loc.Success) responders.TryAdd(ip, loc.Groups[1].Value);
                        if (srv.Success) servers.AddOrUpdate(ip, srv.Groups[1].Value.Trim(), (_, v) => v + " " + srv.Groups[1].Value.Trim());
                    }
                    catch (SocketException) { }
                }
            }
            catch { }
        }

        // Gerätebeschreibungen holen, Android-Geräte aus der Kandidatenliste
        Parallel.ForEach(responders, kv =>
        {
            // Fetches each description XML with a 2.5 s timeout. Any failure skips only that
            // responder.
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(kv.Value);
                req.Timeout = 2500;
                using var resp = req.GetResponse();
                var doc = XDocument.Load(resp.GetResponseStream());
                // Takes the first element with that local name anywhere in the document, or ""
                // when there is none.
                string Text(string n) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value?.Trim() ?? "";
                var dtype = Text("deviceType").ToLowerInvariant();
                var manu = Text("manufacturer");
                bool scanTarget = dtype.Contains("mediarenderer") || dtype.Contains("dial") || dtype.Contains("tvdevice")
                               || (servers.TryGetValue(kv.Key, out var srv) && Regex.IsMatch(srv, @"(?i)tizen|webos|android|fire|roku|dial"));
                // Router, Telefone und Audio-Geräte geben sich als MediaRenderer aus,
                // melden sich aber nicht auf ADB – die nehmen wir nicht als TV.
                var mm = manu.ToLowerInvariant();
                // Manufacturer substrings in this list override any earlier match, so those
                // devices are never added.
                if (mm.Contains("sonos") || mm.Contains("avm") || mm.Contains("bose") || mm.Contains("denon")
                    || mm.Contains("yamaha") || mm.Contains("hp") || mm.Contains("microsoft")) scanTarget = false;
                if (!scanTarget) return;
                // Merges with an entry the sweep may already have made. Name, maker and model are
                // only filled when still empty.
                var d = found.GetOrAdd(kv.Key, _ => new Device { Id = kv.Key, Ip = kv.Key });
                if (string.IsNullOrEmpty(d.Name)) d.Name = Text("friendlyName");
                if (string.IsNullOrEmpty(d.Maker)) d.Maker = manu;
                if (string.IsNullOrEmpty(d.Model)) d.Model = Text("modelName");
                // Os is replaced by the collected SERVER text. Classify later searches this text
                // for system keywords.
                d.Os = servers.TryGetValue(kv.Key, out var s2) ? s2 ?? "" : "";
            }
            catch { }
        });
    }
}
