/*
 * Shows the main window: a list of TVs filled by a background scan or by an entered address, and
 * buttons that start one install, update or removal job at a time on the selected TV. Work runs on
 * thread-pool tasks, and results and progress come back through Ui, which queues them onto the UI
 * thread. The field job holds the running job. Together with the selected device's Kind, it
 * decides through Buttons which buttons are enabled. Put rebuilds a device's row after a scan, a
 * manual add or a finished job.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GlassInstaller;

// Hauptfenster: Fernseher suchen oder per IP hinzufügen, dann Lucent installieren, aktualisieren oder entfernen.
internal sealed class Window : Form
{
    readonly ListView list = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
    readonly Label status = new() { AutoSize = true, Margin = new Padding(8, 8, 3, 0) };
    /// <summary>
    /// Wraps the selected device's reason at 740 pixels, so a long text grows the bottom row
    /// downward instead of widening it.
    /// </summary>
    readonly Label reason = new() { AutoSize = true, MaximumSize = new Size(740, 0) };
    readonly Label step = new() { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(8, 4, 3, 0) };
    readonly TextBox ip = new() { Width = 130 };
    readonly Button rescan = new() { Text = "Neu suchen", AutoSize = true };
    readonly Button add = new() { Text = "Hinzufügen", AutoSize = true };
    readonly CheckBox debloat = new() { Text = "Werbung und Tracking abschalten", Checked = true, AutoSize = true };
    readonly CheckBox filter = new() { Text = "Werbefilter einrichten", AutoSize = true };
    readonly Button install = new() { Text = "Installieren", AutoSize = true };
    readonly Button update = new() { Text = "Aktualisieren", AutoSize = true };
    readonly Button remove = new() { Text = "Entfernen", AutoSize = true };
    readonly Button cancel = new() { Text = "Abbrechen", AutoSize = true };
    readonly ProgressBar bar = new() { Width = 300 };
    /// <summary>
    /// Cancelled when the form closes; scans get its token so they can stop.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// The running job, or null when idle; Buttons uses it to allow only one job at a time.
    /// </summary>
    Job job;

    public Window()
    {
        Text = "Lucent Installer " + Program.GlassName;
        ClientSize = new Size(760, 480);
        list.Columns.Add("Fernseher", 190);
        list.Columns.Add("System", 230);
        list.Columns.Add("Zustand", 170);
        list.Columns.Add("Lucent", 90);
        var top = Row(DockStyle.Top, rescan, new Label { Text = "IP-Adresse:", AutoSize = true, Margin = new Padding(12, 8, 0, 0) }, ip, add, status);
        var bottom = Row(DockStyle.Bottom, reason, debloat, filter, install, update, remove, cancel, bar, step);
        // The flow breaks put the reason on its own line, then the two options, then the four
        // buttons, then the progress bar with the step text.
        bottom.SetFlowBreak(reason, true);
        bottom.SetFlowBreak(filter, true);
        bottom.SetFlowBreak(cancel, true);
        // The list is added first so that its Fill docking takes the space left between the top
        // and bottom rows.
        Controls.AddRange(new Control[] { list, top, bottom });

        rescan.Click += (_, _) => Scan();
        add.Click += (_, _) => Add();
        install.Click += (_, _) => Start(Mode.Install);
        update.Click += (_, _) => Start(Mode.Update);
        remove.Click += (_, _) => Start(Mode.Remove);
        // Does nothing while no job runs.
        cancel.Click += (_, _) => job?.Cancel.Cancel();
        list.SelectedIndexChanged += (_, _) => Buttons();
        Buttons();
    }

    static FlowLayoutPanel Row(DockStyle dock, params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = dock, AutoSize = true, Padding = new Padding(6) };
        row.Controls.AddRange(controls);
        return row;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Scanning waits until the window is shown, so its status texts have a window handle to be
        // queued to.
        Scan();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        closing.Cancel();
        base.OnFormClosed(e);
    }

    // Rückmeldungen aus anderen Threads
    void Ui(Action a)
    {
        // BeginInvoke queues the action on the UI thread without waiting; once the handle is gone
        // or the form is disposed, late results from background tasks are dropped.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
    }

    void Scan()
    {
        rescan.Enabled = false;
        // Clearing first removes devices that vanished since the last scan; Put re-adds the rest
        // unselected.
        list.Items.Clear();
        Task.Run(() =>
        {
            Adb.Run("start-server", 20000);
            // Status texts from the scan are queued one by one onto the UI thread, and closing the
            // window cancels the scan through the token.
            var found = Scanner.Scan(closing.Token, s => Ui(() => status.Text = s));
            Ui(() =>
            {
                foreach (var d in found) Put(d, false);
                status.Text = found.Count + " Geräte gefunden.";
                rescan.Enabled = true;
            });
        });
    }

    void Add()
    {
        var text = ip.Text.Trim();
        // A blank field starts nothing; the button stays disabled until the check returns, so one
        // address is checked at a time.
        if (text == "") return;
        add.Enabled = false;
        status.Text = "Prüfe " + text + " …";
        Task.Run(() =>
        {
            var d = Scanner.Manual(text);
            Ui(() => { Put(d, true); status.Text = ""; add.Enabled = true; });
        });
    }

    // Zeile eines Geräts anlegen oder ersetzen
    void Put(Device d, bool select)
    {
        // The first column shows the name, or the IP when the name is empty. System and model are
        // trimmed, so a missing one leaves no stray space. Tag keeps the device for Selected and
        // for the Id lookup.
        var row = new ListViewItem(new[] { string.IsNullOrEmpty(d.Name) ? d.Ip : d.Name, (d.Os + " " + d.Model).Trim(), State(d.Kind), d.GlassName }) { Tag = d };
        var old = list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Device)i.Tag).Id == d.Id);
        // A device already listed with the same Id is replaced in place, so a rescan or finished
        // job keeps its position instead of adding a duplicate.
        if (old != null) list.Items[old.Index] = row;
        else list.Items.Add(row);
        if (select) row.Selected = true;
        Buttons();
    }

    /// <summary>
    /// Every kind without its own text shows as not supported.
    /// </summary>
    static string State(Kind k) => k switch
    {
        Kind.Ready => "Bereit",
        Kind.Unauthorized => "PC nicht zugelassen",
        Kind.NeedsAdb => "ADB-Debugging aus",
        Kind.TooOld => "Zu alt",
        _ => "Nicht unterstützt",
    };

    Device Selected => list.SelectedItems.Count > 0 ? (Device)list.SelectedItems[0].Tag : null;

    void Buttons()
    {
        var d = Selected;
        reason.Text = d?.Reason ?? "";
        // Install and remove need a ready device and no running job; with nothing selected d is
        // null and the comparison is false.
        install.Enabled = remove.Enabled = d?.Kind == Kind.Ready && job == null;
        // Update also needs an installed version code; because install.Enabled is false when d is
        // null, the short-circuit keeps d.GlassCode from being read on null.
        update.Enabled = install.Enabled && d.GlassCode > 0;
        cancel.Enabled = job != null;
    }

    void Start(Mode mode)
    {
        var d = Selected;
        Job j = null;
        // The callback reads the local j, not the field, because job is set back to null when the
        // run ends while queued Report calls may still follow.
        j = job = new Job(d, mode, debloat.Checked, filter.Checked, () => Ui(() => Report(j)));
        Buttons();
        Task.Run(() =>
        {
            j.Run();
            // Reading the device again after the run refreshes its state and version for the row
            // Put rebuilds.
            Scanner.Inspect(d);
            // Clearing job before Put lets the Buttons call inside Put re-enable the buttons for
            // the next job.
            Ui(() => { job = null; step.Text = j.Message; Put(d, true); });
        });
    }

    void Report(Job j)
    {
        // Scales the fraction to the bar's default 0 to 100 range; for example, 0.42 becomes 42.
        bar.Value = (int)(j.Progress * 100);
        // A negative SecondsLeft leaves out the time estimate; for example, step 2 of 5 with -1
        // shows only the step text.
        step.Text = $"Schritt {j.StepNo}/{j.StepCount}: {j.Step}" + (j.SecondsLeft >= 0 ? $", noch etwa {j.SecondsLeft} s" : "");
    }
}
