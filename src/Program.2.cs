using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Tests
{
    static void Assert(bool ok)
    {
        if (!ok) throw new Exception("Test failed");
    }

    /// <summary>
    /// Passes only if Policy.Device throws; any exception type counts.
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
        // Reached only if every check above passed, since a failed Assert or Reject throws first.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification.txt"), "18 policy checks passed. No real device commands executed.\r\n");
        return 0;
    }
}

internal static class Localizer
{
    public static int Index;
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
        // Loading runs once; later calls keep the catalog and the chosen Index.
        if (catalog!=null) return;
        using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("translations.json"))
        using (StreamReader r=new StreamReader(s)) catalog=new JavaScriptSerializer().Deserialize<Dictionary<string,string[]>>(r.ReadToEnd());
        Index=Array.IndexOf(Codes,System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // Cultures outside Codes fall back to index 1.
        if (Index<0) Index=1;
        try
        {
            // A saved code overrides the UI culture, but only if it is one of Codes. A missing
            // file or folder raises an IOException and leaves the culture-based choice.
            int saved=Array.IndexOf(Codes,File.ReadAllText(SettingsPath).Trim());
            if (saved>=0) Index=saved;
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Requires Load first; an unknown key throws KeyNotFoundException.
    /// </summary>
    public static string Translate(string key) { return catalog[key][Index]; }
    public static void Select(int index)
    {
        if (index<0 || index>=Codes.Length) throw new ArgumentOutOfRangeException();
        Index=index;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, Codes[index]);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public static void Validate()
    {
        foreach (KeyValuePair<string,string[]> item in catalog)
        {
            // Each key must hold one string per entry in Codes, in the same order, because Index
            // selects from Codes.
            if (item.Value.Length!=Codes.Length) throw new Exception("Incomplete catalog: "+item.Key);
            foreach (string value in item.Value) if (string.IsNullOrWhiteSpace(value)) throw new Exception("Empty translation: "+item.Key);
        }
        // This loop changes Index, so Index is always 0 when Validate returns.
        for (int i=0;i<Codes.Length;i++) { Index=i; if (Translate("t35").Length==0) throw new Exception("Missing completion message"); }
        Index=0;
    }
}
