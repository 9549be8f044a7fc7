/*
 * Walks a user through turning a USB-connected Android device into a managed device with adb. The
 * window first lets the user pick a platform-tools zip, which is unpacked under the local app-data
 * folder. The user then checks the device: the Android version, the installed package and any
 * existing owner. Only after consent and a second confirmation does it run dpm set-device-owner on
 * that device. The busy flag, the adb path and the vetted serial are shared across the async
 * handlers, and RefreshButtons turns them into which buttons are enabled. Localizer supplies every
 * caption, and a --self-test argument runs the policy checks in Tests instead of showing the
 * window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal class Assistant : Form
{
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
    /// <summary>
    /// adb stays empty until Choose extracts a valid zip. serial is set only at the end of a
    /// successful Check and is cleared by every later step, so Prepare can only target a device
    /// that passed all checks.
    /// </summary>
    string adb = "", serial = "", model = "";
    bool busy;
    ComboBox language;
    Label status;
    TextBox details;
    Button select, check, prepare, download;
    CheckBox consent;

    public Assistant()
    {
        Localizer.Load();
        BuildUi();
        // Closing is refused while an adb command or extraction is running, so that work is never
        // abandoned midway.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show(Localizer.Translate("t16")); } };
    }

    private void BuildUi()
    {
        // BuildUi also runs again after a language change, so it must create every control from
        // scratch and reassign all the control fields.
        Text = Localizer.Translate("t9"); Size = new Size(820, 760); MinimumSize = new Size(700, 650);
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(246, 247, 242);
        var panel = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(26), AutoScroll = true };
        Controls.Add(panel);
        var header = new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
        var logo = new PictureBox() { Image = Asset("kiosiva.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Margin = new Padding(0, 0, 18, 0) };
        header.Controls.Add(logo);
        header.Controls.Add(new Label() { Text = "Kiosiva", Font = new Font("Segoe UI", 25, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 9, 0, 0) });
        panel.Controls.Add(header);
        language = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155, AccessibleName = "Language", Margin = new Padding(22, 14, 0, 0) };
        language.Items.AddRange(new object[] { "Español", "English", "Português", "Français", "Italiano" });
        language.SelectedIndex = Localizer.Index; header.Controls.Add(language);
        language.SelectedIndexChanged += delegate(object sender, EventArgs e)
        {
            if (busy) return;
            // Clearing serial forces a new Check after the rebuild, because the rebuilt status
            // label no longer shows the vetted device.
            Localizer.Select(language.SelectedIndex); serial = "";
            // Each pass removes index 0 and disposes it, so the loop ends when Controls is empty
            // without skipping any control.
            while (Controls.Count > 0) { Control stale = Controls[0]; Controls.RemoveAt(0); stale.Dispose(); }
            BuildUi();
        };
        // GetHicon allocates an unmanaged icon handle. The icon is cloned first so the form keeps
        // its own copy, and then the handle is released even if cloning fails.
        using (Bitmap small = new Bitmap(logo.Image, 32, 32)) { IntPtr h = small.GetHicon(); try { Icon = (Icon)Icon.FromHandle(h).Clone(); } finally { DestroyIcon(h); } }
        panel.Controls.Add(new Label() { Text = Localizer.Translate("t10"), AutoSize = true, Font = new Font("Segoe UI", 15) });
        var explanation = new TextBox() { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = BackColor, Dock = DockStyle.Fill, Height = 180, ScrollBars = ScrollBars.Vertical, Text = Localizer.Translate("t11") };
        panel.Controls.Add(explanation);
        var buttons = new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Fill };
        panel.Controls.Add(buttons);
        download = Button(Localizer.Translate("t38"), buttons, delegate(object sender, EventArgs e) {
            Process.Start("https://developer.android.com/tools/releases/platform-tools"); });
        select = Button(Localizer.Translate("t39"), buttons, delegate(object sender, EventArgs e) { Choose(); });
        check = Button(Localizer.Translate("t40"), buttons, async delegate(object sender, EventArgs e) { await Check(); });
        status = new Label() { Text = Localizer.Translate("t12"), AutoSize = true, MaximumSize = new Size(720, 0), Padding = new Padding(0, 15, 0, 15) };
        panel.Controls.Add(status);
        consent = new CheckBox() { Text = Localizer.Translate("t13"), AutoSize = true };
        consent.CheckedChanged += delegate(object sender, EventArgs e) { RefreshButtons(); };
        panel.Controls.Add(consent);
        var actions = new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Fill };
        panel.Controls.Add(actions);
        prepare = Button(Localizer.Translate("t41"), actions, async delegate(object sender, EventArgs e) { await Prepare(); });
        details = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 120 };
        panel.Controls.Add(details);
        var help = new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        help.Controls.Add(new Label() { Text = Localizer.Translate("t14"), AutoSize = true, ForeColor = Color.DimGray });
        help.Controls.Add(new Label() { Text = Localizer.Translate("t42"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
        help.Controls.Add(new PictureBox() { Image = Asset("bratator.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(210, 70), AccessibleName = Localizer.Translate("t15") });
        LinkLabel link = new LinkLabel() { Text = "vendor.example/kiosiva · contacto@vendor.example", AutoSize = true };
        link.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) { Process.Start("https://vendor.example/kiosiva/"); };
        help.Controls.Add(link); panel.Controls.Add(help); RefreshButtons();
    }

    static Image Asset(string name)
    {
        // Image.FromStream needs its stream to stay open, so the image is copied into a new Bitmap
        // before the resource stream is disposed.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (Image source = Image.FromStream(stream)) return new Bitmap(source);
    }

    private Button Button(string text, Control parent, EventHandler action)
    { var button = new Button() { Text = text, AutoSize = true, Padding = new Padding(8), Margin = new Padding(0, 5, 10, 5) }; button.Click += action; parent.Controls.Add(button); return button; }

    private void RefreshButtons()
    { if (check == null || prepare == null) return; check.Enabled = !busy && File.Exists(adb); select.Enabled = download.Enabled = !busy;
      // Prepare needs all three: not busy, a vetted serial and the consent box checked.
      prepare.Enabled = !busy && serial.Length > 0 && consent.Checked; consent.Enabled = !busy; if (language != null) language.Enabled = !busy; }
    private void Busy(bool value) { busy = value; RefreshButtons(); }
    /// <summary>
    /// Any failure also drops the vetted serial, so the user must run Check again before preparing.
    /// </summary>
    private void Error(Exception exception) { status.Text = exception.Message; serial = ""; }

    async private void Choose()
    {
        using (OpenFileDialog dialog = new OpenFileDialog() { Filter = Localizer.Translate("t17") + "|*.zip", Title = Localizer.Translate("t18") })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // adb is cleared before extraction, so a failed or rejected zip leaves Check disabled
            // (File.Exists("") is false). The extraction itself runs off the UI thread.
            Busy(true); serial = ""; adb = ""; try { string file = dialog.FileName; adb = await Task.Run(delegate { return Extract(file); }); status.Text = Localizer.Translate("t19"); details.Text = ""; }
            catch (Exception exception) { Error(exception); } finally { Busy(false); }
        }
    }

    static string Extract(string file)
    {
        // A new GUID folder per selection means earlier extractions are never overwritten or
        // merged.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrataTor", "KiosivaAssistant", Guid.NewGuid().ToString("N"));
        using (ZipArchive archive = ZipFile.OpenRead(file))
        {
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // This first pass only validates and writes nothing, so a bad archive throws
                // before any file reaches disk.
                total += entry.Length; string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                string target = Path.GetFullPath(Path.Combine(folder, relative));
                // Each resolved path must stay under the target folder. For example, an entry
                // "../x" resolves to the parent folder and fails the prefix check. Entry.Length is
                // the uncompressed size, limited to 150,000,000 bytes per entry and 300,000,000 in
                // total.
                if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || entry.Length > 150000000 || total > 300000000) throw new Exception(Localizer.Translate("t20"));
            }
            string[] required = { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" };
            // All three files must sit under a top-level platform-tools folder, which is where the
            // returned adb.exe path points.
            foreach (string item in required) if (archive.GetEntry("platform-tools/" + item) == null) throw new Exception(Localizer.Translate("t21"));
            Directory.CreateDirectory(folder); archive.ExtractToDirectory(folder);
        }
        return Path.Combine(folder, "platform-tools", "adb.exe");
    }

    async private Task<Result> Run(string args)
    {
        // The path is copied before Task.Run, so a later change to the adb field cannot affect a
        // command that is already running.
        string exe = adb; return await Task.Run(delegate
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
                // Both pipes are read asynchronously before waiting. Otherwise a full stdout or
                // stderr buffer could block the child process and make it hit the timeout.
                process.Start(); Task<string> output = process.StandardOutput.ReadToEndAsync(); Task<string> error = process.StandardError.ReadToEndAsync();
                // After 30 seconds the process is killed (a kill failure is ignored) and the call
                // throws.
                if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } throw new Exception(Localizer.Translate("t22")); }
                // stdout and stderr are joined, so callers search both for markers such as
                // "package:".
                Task.WaitAll(output, error); return new Result { Code = process.ExitCode, Text = output.Result + "\r\n" + error.Result };
            }
        });
    }

    async private Task<string> Connected()
    { Result devices = await Run("devices -l"); if (devices.Code != 0) throw new Exception(Localizer.Translate("t23")); return Policy.Device(devices.Text); }

    async private Task Check()
    {
        Busy(true); serial = ""; details.Text = ""; status.Text = Localizer.Translate("t24"); try
        {
            string connected = await Connected();
            Result sdk = await Run("-s " + connected + " shell getprop ro.build.version.sdk"); int value;
            // The SDK level must parse as an integer of at least 28. For example, "27" or empty
            // output throws.
            if (sdk.Code != 0 || !int.TryParse(sdk.Text.Trim(), out value) || value < 28) throw new Exception(Localizer.Translate("t25"));
            Result app = await Run("-s " + connected + " shell pm path " + Policy.Package); if (app.Code != 0 || !app.Text.Contains("package:")) throw new Exception(Localizer.Translate("t26"));
            // If the model query fails, the generic label "Android" is used in the status text and
            // the confirmation dialog.
            Result model = await Run("-s " + connected + " shell getprop ro.product.model"); this.model = model.Code == 0 ? model.Text.Trim() : "Android";
            Result owner = await Run("-s " + connected + " shell dumpsys device_policy");
            // An already-owned device returns before serial is set, so Prepare stays disabled.
            if (owner.Code == 0 && Policy.Owned(owner.Text)) { status.Text = Localizer.Translate("t27"); return; }
            serial = connected; status.Text = Localizer.Translate("t28") + this.model + " · " + serial + Localizer.Translate("t29");
        }
        catch (Exception exception) { Error(exception); } finally { Busy(false); }
    }

    async private Task Prepare()
    {
        // The confirmation defaults to No (Button2), so pressing Enter does not start setup.
        string connected = serial; if (connected.Length == 0 || !consent.Checked) return; if (MessageBox.Show(Localizer.Translate("t43") + model + "\r\n" + connected + Localizer.Translate("t30"), Localizer.Translate("t31"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // serial is cleared at once, so the same vetted device cannot be prepared twice without a
        // new Check.
        Busy(true); serial = ""; status.Text = Localizer.Translate("t32"); try
        {
            // The single connected device must still be the one that passed Check. A swapped cable
            // throws here.
            string current = await Connected(); if (current != connected) throw new Exception(Localizer.Translate("t33"));
            Result result = await Run("-s " + connected + " shell dpm set-device-owner " + Policy.Component);
            details.Text = result.Text;
            if (Policy.SetupSucceeded(result.Code, result.Text)) Complete();
            else { Result owner = await Run("-s " + connected + " shell dumpsys device_policy"); if (owner.Code == 0 && Policy.Owned(owner.Text)) Complete(); else { status.Text = Policy.Explain(result.Text); MessageBox.Show(this, status.Text, Localizer.Translate("t34"), MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        }
        catch (Exception exception) { Error(exception); } finally { Busy(false); }
    }
    private void Complete() { serial = ""; status.Text = Localizer.Translate("t35"); MessageBox.Show(this, status.Text + Localizer.Translate("t36"), Localizer.Translate("t37"), MessageBoxButtons.OK, MessageBoxIcon.Information); }

    [STAThread] public static int Main(string[] args)
    {
        // The self-test fixes the language to the first code, so its results don't depend on the
        // machine culture or the saved setting. It then validates the catalog before running the
        // policy checks.
        if (args.Length > 0 && args[0] == "--self-test") { Localizer.Load(); Localizer.Index = 0; Localizer.Validate(); return Tests.Run(); }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Assistant()); return 0;
    }
}

internal static class Tests
{
    static void Assert(bool ok)
    {
        if (!ok) throw new Exception("Test failed");
    }

    /// <summary>
    /// The check passes only when Policy.Device throws. If Device returns normally, Reject throws
    /// instead.
    /// </summary>
    static void Reject(string s)
    {
        try { Policy.Device(s); }
        catch { return; }
        throw new Exception("Unsafe device accepted");
    }

    public static int Run()
    {
        Assert(Policy.Device("List of devices attached\nABC123 device usb:1 model:Tablet\n") == "ABC123");
        Reject("List of devices attached\n");
        Reject("A unauthorized");
        Reject("A offline");
        Reject("A device\nB device");
        Reject("emulator-5554 device");
        Reject("192.168.0.1:5555 device");
        Reject("bad\"serial device");
        Assert(Policy.Owned("Device Owner:\n admin=ComponentInfo{com.callelix.app/.AdminReceiver}"));
        Assert(!Policy.Owned("Profile Owner:\n admin=ComponentInfo{com.callelix.app/.AdminReceiver}"));
        Assert(!Policy.Owned("Device Owner:\n admin=ComponentInfo{other.app/.AdminReceiver}"));
        Assert(Policy.Explain("Not allowed: accounts").Contains("cuentas"));
        string output="Success: Device owner set to package com.callelix.app/.AdminReceiver\r\nActive admin set to component com.callelix.app/.AdminReceiver\r\n";
        Assert(Policy.SetupSucceeded(0, output));
        Assert(!Policy.SetupSucceeded(1, output));
        Assert(!Policy.SetupSucceeded(0, output.Replace("com.callelix.app", "other.app")));
        Assert(!Policy.SetupSucceeded(0, "Exception occurred while executing set-device-owner"));
        Assert(!Policy.SetupSucceeded(0, ""));
        Assert(!Policy.SetupSucceeded(0, output + "Exception"));
        // After all assertions pass, a marker file is written next to the executable. Any failed
        // assertion throws before this, so the file exists only after a full pass.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification.txt"), "18 policy checks passed. No real device commands executed.\r\n");
        return 0;
    }
}

internal static class Localizer
{
    public static int Index;
    /// <summary>
    /// The order matches the language combo items, because SelectedIndex is passed straight to
    /// Select.
    /// </summary>
    static string[] Codes = new string[] { "es", "en", "pt", "fr", "it" };
    static Dictionary<string, string[]> catalog;
    static string SettingsPath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrataTor", "KiosivaAssistant", "language.txt");
        }
    }
    public static void Load()
    {
        // Loading happens only once, which keeps a saved choice made through Select from being
        // reset when the form is rebuilt.
        if (catalog!=null) return;
        using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("translations.json"))
        using (StreamReader r=new StreamReader(s)) catalog=new JavaScriptSerializer().Deserialize<Dictionary<string,string[]>>(r.ReadToEnd());
        // The UI culture chooses the first guess, falling back to index 1, "en". A readable saved
        // code then overrides it. A missing or unreadable file is ignored.
        Index=Array.IndexOf(Codes,System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        if (Index<0) Index=1;
        try
        {
            int saved=Array.IndexOf(Codes,File.ReadAllText(SettingsPath).Trim());
            if (saved>=0) Index=saved;
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// An unknown key throws KeyNotFoundException. A catalog entry shorter than Index + 1 throws
    /// IndexOutOfRangeException, which Validate rules out.
    /// </summary>
    public static string Translate(string key) { return catalog[key][Index]; }
    public static void Select(int index)
    {
        // The range check runs before Index changes, so a bad index leaves the current language in
        // place.
        if (index<0 || index>=Codes.Length) throw new ArgumentOutOfRangeException();
        Index=index;
        try
        {
            // Failing to save the choice is ignored, and the language still changes for this
            // session.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, Codes[index]);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public static void Validate()
    {
        foreach (KeyValuePair<string,string[]> item in catalog)
        {
            // Every key needs exactly one non-blank string per language code.
            if (item.Value.Length!=Codes.Length) throw new Exception("Incomplete catalog: "+item.Key);
            foreach (string value in item.Value) if (string.IsNullOrWhiteSpace(value)) throw new Exception("Empty translation: "+item.Key);
        }
        // Each language is tried in turn, and Index is reset to 0 afterwards.
        for (int i=0;i<Codes.Length;i++) { Index=i; if (Translate("t35").Length==0) throw new Exception("Missing completion message"); }
        Index=0;
    }
}
