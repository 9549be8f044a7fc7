/*
 * Drives a real Assistant window through reflection on its private fields and methods, pointing
 * its adb field at a freshly extracted copy of the zip named by the first argument. A timer
 * answers every message box with the shared answer value. The tests share one window and run in a
 * fixed order: Start creates it, and Closing closes it last. Each test bumps the passed or failed
 * count, and any failure makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// One test a job of the assistant, driven through the real Assistant against the adb stand-in's zip
/// (stubs/), whose path is the first argument.
/// </summary>
internal static class Jobs
{
    /// <summary>
    /// Reaches the private instance and static members of Assistant and Localizer that the tests
    /// read, set or call.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static Assistant window;
    static string zip, device, data;
    static DialogResult answer;
    static int passed, failed;

    static void Assert(bool ok, string what) { if (!ok) throw new Exception(what); }
    static string T(string key) { return Localizer.Translate(key); }
    /// <summary>
    /// GetField gives null for an unknown name, so a misspelt field ends in a
    /// NullReferenceException, which Test reports as a failure.
    /// </summary>
    static T Field<T>(string name) { return (T)typeof(Assistant).GetField(name, Hidden).GetValue(window); }
    static string Status { get { return Field<Label>("status").Text; } }
    /// <summary>
    /// Reads the device file on disk, because the stub writes the owner line there only after a
    /// successful set-device-owner.
    /// </summary>
    static bool Owned { get { return File.ReadAllText(device).Contains("owner=com.callelix.app/.AdminReceiver"); } }
    /// <summary>
    /// Extract is static, so it is invoked with a null target, and the inner exception is rethrown
    /// so that ChooseZip compares the Assistant's own message.
    /// </summary>
    static string Extract(string file) { try { return (string)typeof(Assistant).GetMethod("Extract", Hidden).Invoke(null, new object[] { file }); } catch (TargetInvocationException e) { throw e.InnerException; } }
    /// <summary>
    /// Returns "no failure" when nothing throws, so every check can be a plain string comparison.
    /// </summary>
    static string Failure(Action action) { try { action(); } catch (Exception e) { return e.Message; } return "no failure"; }
    /// <summary>
    /// Pumps the window's messages until the job's Task completes, as the UI thread does while it awaits.
    /// </summary>
    static void Await(string job) { Task task = (Task)typeof(Assistant).GetMethod(job, Hidden).Invoke(window, null); while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } }
    /// <summary>
    /// Each tablet starts as the zip's healthy copy, changed by key=value pairs of its device file.
    /// </summary>
    static void Tablet(params string[] changes)
    {
        // Every call extracts again, so an owner written by an earlier test never carries over,
        // and the device file sits in adb's own folder.
        string adb = Extract(zip); typeof(Assistant).GetField("adb", Hidden).SetValue(window, adb); device = Path.Combine(Path.GetDirectoryName(adb), "device.txt");
        // Each change replaces the whole line whose key matches the text before '='; for example,
        // "sdk=27" replaces the sdk line, and a key that is absent leaves the file unchanged.
        foreach (string change in changes) File.WriteAllLines(device, File.ReadAllLines(device).Select(l => l.StartsWith(change.Split('=')[0] + "=") ? change : l));
    }
    static string Zip(params string[] entries)
    {
        // A GUID name keeps the zips from colliding, and the data folder holding them is deleted
        // at the end.
        string file = Path.Combine(data, Guid.NewGuid().ToString("N") + ".zip");
        // Entries are created empty, because only their names matter to the checks Extract makes.
        using (ZipArchive archive = ZipFile.Open(file, ZipArchiveMode.Create)) foreach (string entry in entries) archive.CreateEntry(entry);
        return file;
    }
    /// <summary>
    /// Returns the status after a fresh tablet is checked and consent is ticked, so Prepare can
    /// compare against it.
    /// </summary>
    static string Ready() { Tablet(); Await("Check"); Field<CheckBox>("consent").Checked = true; return Status; }

    static void Start()
    {
        window = new Assistant(); window.Show();
        Assert(window.Text == T("t9"), "title is not t9");
        Assert(Pictures(window).Count(p => p.Image != null) == 2, "logos not loaded");
    }
    /// <summary>
    /// Recurses into child controls, so logos nested inside panels are counted too.
    /// </summary>
    static IEnumerable<PictureBox> Pictures(Control parent) { foreach (Control c in parent.Controls) { if (c is PictureBox) yield return (PictureBox)c; foreach (PictureBox p in Pictures(c)) yield return p; } }

    static void Language()
    {
        string[] codes = (string[])typeof(Localizer).GetField("Codes", Hidden).GetValue(null);
        // The modulo wraps the index, so with three codes and index 2, other is 0.
        string before = window.Text; int other = (Localizer.Index + 1) % codes.Length;
        Field<ComboBox>("language").SelectedIndex = other;
        string saved = File.ReadAllText((string)typeof(Localizer).GetProperty("SettingsPath", Hidden).GetValue(null));
        Assert(saved == codes[other], "choice not saved");
        Assert(window.Text == T("t9") && window.Text != before && Field<ComboBox>("language").SelectedIndex == other, "window not rebuilt in the new language");
    }

    static void ChooseZip()
    {
        string extracted = Extract(zip); Assert(File.Exists(extracted), "no adb.exe extracted");
        // Going three levels up from adb.exe gives the folder holding every extraction, and
        // counting its folders shows whether a refused zip left anything behind.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(extracted)));
        int folders = Directory.GetDirectories(root).Length;
        // The "../" entry would resolve outside the extraction folder, so the zip must be refused
        // with t20.
        Assert(Failure(() => Extract(Zip("platform-tools/adb.exe", "platform-tools/AdbWinApi.dll", "platform-tools/AdbWinUsbApi.dll", "../escape.txt"))) == T("t20"), "escaping entry not refused");
        Assert(Directory.GetDirectories(root).Length == folders, "refused zip wrote a folder");
        Assert(Failure(() => Extract(Zip("platform-tools/adb.exe", "platform-tools/AdbWinApi.dll"))) == T("t21"), "missing AdbWinUsbApi.dll not refused");
    }

    static void Check()
    {
        // The expected status places the device file's model and serial between t28 and t29.
        Assert(Ready() == T("t28") + "Tablet T10 · R9KT40A1B2C" + T("t29"), "healthy tablet not ready: " + Status);
        Assert(Field<Button>("prepare").Enabled, "Prepare disabled after a good check");
        // Setting SDK 27 must give t25 and disable Prepare.
        Tablet("sdk=27"); Await("Check");
        Assert(Status == T("t25") && !Field<Button>("prepare").Enabled, "SDK 27 accepted: " + Status);
    }

    static void Prepare()
    {
        // Answering No must leave both the status and the device file unchanged.
        string ready = Ready(); answer = DialogResult.No; Await("Prepare");
        Assert(Status == ready && !Owned, "sent after No");
        answer = DialogResult.Yes; Await("Prepare");
        Assert(Status == T("t35") && Owned, "owner not set: " + Status);
        // One account makes the stub refuse with an IllegalStateException, which the Assistant
        // must explain with t6.
        Tablet("accounts=1"); Await("Check"); Await("Prepare");
        Assert(Status == T("t6"), "accounts not explained: " + Status);
    }

    static void Closing()
    {
        MethodInfo busy = typeof(Assistant).GetMethod("Busy", Hidden);
        // While the window is busy, Close must be cancelled, leaving it visible and not disposed.
        busy.Invoke(window, new object[] { true }); window.Close();
        Assert(!window.IsDisposed && window.Visible, "closed while busy");
        // Once the window is no longer busy, Close really closes it, which is why this test runs
        // last.
        busy.Invoke(window, new object[] { false }); window.Close();
    }

    static void Test(string name, Action job)
    {
        // An exception from Assert becomes a FAILED line, and the remaining tests still run.
        try { job(); passed++; Console.WriteLine("ok " + name); }
        catch (Exception e) { failed++; Console.WriteLine("FAILED " + name + ": " + e.Message); }
    }

    [STAThread] static int Main(string[] args)
    {
        // The language file and the extractions go to a temporary folder, not the user's home.
        zip = Path.GetFullPath(args[0]); data = Path.Combine(Path.GetTempPath(), "kiosiva-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data); Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Answers every message box that opens: Yes or No for the confirmation, and closes the others.
        var timer = new System.Windows.Forms.Timer() { Interval = 100 };
        // ToArray copies the open forms, because setting DialogResult on a modal form closes it
        // and changes Application.OpenForms during the loop.
        timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) if (form.GetType().Name == "MessageBoxForm") form.DialogResult = answer; };
        timer.Start();
        // The order matters: every test uses the window Start creates, and Prepare relies on the
        // consent set through Ready.
        Test("start", Start); Test("language", Language); Test("choose zip", ChooseZip); Test("check", Check); Test("prepare", Prepare); Test("closing", Closing);
        Directory.Delete(data, true); Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed > 0 ? 1 : 0;
    }
}
