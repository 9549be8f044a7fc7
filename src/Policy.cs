/*
 * Interprets device-list and device-owner command output: it picks one ready device's serial,
 * checks whether the fixed admin component already owns the device, judges whether a setup command
 * succeeded, and maps failure output to a localized message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class Policy
{
    public const string Package = "com.callelix.app";
    public const string Component = "com.callelix.app/.AdminReceiver";
    public static string Device(string output)
    {
        var devices = new List<string[]>();
        foreach (string line in output.Split('\n'))
        {
            string trimmed = line.Trim();
            // Skips blanks, the header and lines starting with "*"; a kept line needs a serial
            // plus a state.
            if (trimmed.Length == 0 || trimmed.StartsWith("List of devices") || trimmed.StartsWith("*"))
                continue;
            var parts = Regex.Split(trimmed, @"\s+");
            if (parts.Length >= 2) devices.Add(parts);
        }
        if (devices.Count == 0) throw new Exception(Localizer.Translate("t0"));
        if (devices.Count != 1) throw new Exception(Localizer.Translate("t1"));
        if (devices[0][1] == "unauthorized") throw new Exception(Localizer.Translate("t2"));
        if (devices[0][1] != "device") throw new Exception(Localizer.Translate("t3") + devices[0][1] + Localizer.Translate("t4"));
        string serial = devices[0][0];
        // Serials containing characters other than letters, digits, "_" and "-", or starting with
        // "emulator-", are refused.
        if (!Regex.IsMatch(serial, @"\A[A-Za-z0-9_-]+\z") || serial.StartsWith("emulator-"))
            throw new Exception(Localizer.Translate("t5"));
        return serial;
    }

    public static bool Owned(string output)
    {
        // Accepts the short and the fully qualified receiver name; the lazy 500-character window
        // limits how far after "Device Owner" the admin entry may appear.
        return Regex.IsMatch(output, "Device Owner[\\s\\S]{0,500}?admin=ComponentInfo\\{com\\.callelix\\.app/(?:\\.|com\\.callelix\\.app\\.)AdminReceiver\\}");
    }

    public static bool SetupSucceeded(int code, string output)
    {
        // Needs exit code 0, a whole line with the exact success message, and neither "Exception"
        // nor "Error:" anywhere.
        return code == 0 && Regex.IsMatch(output, @"(?m)^Success: Device owner set to package com\.callelix\.app/(?:\.|com\.callelix\.app\.)AdminReceiver\s*$")
            && !output.Contains("Exception") && !output.Contains("Error:");
    }

    public static string Explain(string output)
    {
        string o = output.ToLowerInvariant();
        if (o.Contains("accounts")) return Localizer.Translate("t6");
        // Checked after "accounts", so output mentioning both gets the accounts message.
        if (o.Contains("already") || o.Contains("owner")) return Localizer.Translate("t7");
        return Localizer.Translate("t8");
    }
}
