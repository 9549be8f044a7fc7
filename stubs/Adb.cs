// Stand-in for Android's adb.exe and the tablet on USB, which can't be had here. It answers only the
// commands that Assistant sends, computed from device.txt beside it, in the shape adb prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Imitates adb by reading key=value lines from device.txt beside the executable, where each device
/// line gives a serial and a state. It then answers `devices -l` or a few `-s serial shell`
/// commands from those values. A successful set-device-owner rewrites the owner line, so later
/// dumpsys calls see the new owner.
/// </summary>
internal static class Adb
{
    static string DeviceFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.txt"); } }

    public static int Main(string[] args)
    {
        string[] lines = File.ReadAllLines(DeviceFile);
        var devices = new List<string[]>(); var values = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            int equals = line.IndexOf('='); if (line.StartsWith("#") || equals < 0) continue;
            string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
            if (key == "device") devices.Add(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); else values[key] = value;
        }
        string model = values["model"], owner = values["owner"], product = model.ToLowerInvariant().Replace(' ', '_');
        string[] packages = values["packages"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        if (args.Length == 2 && args[0] == "devices" && args[1] == "-l")
        {
            Console.WriteLine("List of devices attached");
            // Only an authorised device tells its product, model and device names.
            for (int i = 0; i < devices.Count; i++) Console.WriteLine(devices[i][0].PadRight(22) + devices[i][1] + " usb:1-" + (i + 1) + (devices[i][1] == "device" ? " product:" + product + " model:" + model.Replace(' ', '_') + " device:" + product : "") + " transport_id:" + (i + 1));
            Console.WriteLine(); return 0;
        }
        if (args.Length < 4 || args[0] != "-s" || args[2] != "shell") { Console.Error.WriteLine("adb stand-in: unknown command: " + string.Join(" ", args)); return 1; }
        if (!devices.Any(d => d[0] == args[1] && d[1] == "device")) { Console.Error.WriteLine("error: device '" + args[1] + "' not found"); return 1; }
        string command = string.Join(" ", args.Skip(3));
        if (command == "getprop ro.build.version.sdk") { Console.WriteLine(values["sdk"]); return 0; }
        if (command == "getprop ro.product.model") { Console.WriteLine(model); return 0; }
        if (command.StartsWith("pm path ")) { string package = args[5]; if (!packages.Contains(package)) return 1; Console.WriteLine("package:/data/app/~~stand-in==/" + package + "-1/base.apk"); return 0; }
        if (command == "dumpsys device_policy")
        {
            Console.WriteLine("Current Device Policy Manager state:");
            if (owner.Length > 0) Console.WriteLine("  Device Owner: \n    admin=ComponentInfo{" + owner + "}\n    package=" + owner.Split('/')[0]);
            return 0;
        }
        if (command.StartsWith("dpm set-device-owner "))
        {
            string component = args[5]; string refusal = null;
            if (int.Parse(values["accounts"]) > 0) refusal = "java.lang.IllegalStateException: Not allowed to set the device owner because there are already some accounts on the device";
            else if (owner.Length > 0) refusal = "java.lang.IllegalStateException: Trying to set the device owner, but device owner is already set.";
            else if (!packages.Contains(component.Split('/')[0])) refusal = "java.lang.IllegalArgumentException: Unknown admin: ComponentInfo{" + component + "}";
            if (refusal != null) { Console.Error.WriteLine("Exception occurred while executing 'set-device-owner':\n" + refusal); return 255; }
            File.WriteAllLines(DeviceFile, lines.Select(l => l.StartsWith("owner=") ? "owner=" + component : l));
            Console.WriteLine("Success: Device owner set to package " + component + "\nActive admin set to component " + component); return 0;
        }
        // Any other shell command fails here with exit code 1, whereas real adb would run it on
        // the device.
        Console.Error.WriteLine("adb stand-in: unknown shell command: " + command); return 1;
    }
}
