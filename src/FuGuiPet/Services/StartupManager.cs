/*
 * Turns launch at sign-in on or off by writing or deleting a value under the current user's Run
 * registry key.
 */
using System;
using Microsoft.Win32;

namespace FuGuiPet.Services;

/// <summary>当前用户的开机自启动（HKCU Run 键）。</summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FuGuiPet";

    /// <summary>
    /// The path is quoted so that a path with spaces runs as one command. IsEnabled compares
    /// against this same string while ignoring case, so a value that points elsewhere reads as
    /// disabled.
    /// </summary>
    private static string ExeCommand() => $"\"{Environment.ProcessPath}\"";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return string.Equals(key?.GetValue(ValueName) as string, ExeCommand(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Registry errors read as disabled, and SetEnabled drops its errors silently.
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled) key.SetValue(ValueName, ExeCommand());
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { }
    }
}
