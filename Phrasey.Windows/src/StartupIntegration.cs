/*
 * Reads and writes a "Phrasey" value under the current user's Run key, on a thread-pool task. The
 * value holds the quoted executable path followed by --background. Enabling creates the key if
 * needed. Disabling passes false so that a missing value raises no error.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Phrasey.Windows;

/// <summary>
/// Launch at login through the current user's Run key, starting Phrasey in the background.
/// </summary>
internal static class StartupIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string Command = $"\"{Environment.ProcessPath}\" --background";

    internal static Task<bool> ReadEnabledAsync()
    {
        return Task.Run(() =>
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Counts as enabled only on an exact match, so a value pointing at another path reads
            // as off.
            return key?.GetValue("Phrasey") as string == Command;
        });
    }

    internal static Task SetEnabledAsync(bool enabled)
    {
        return Task.Run(() =>
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                key.SetValue("Phrasey", Command);
            }
            else
            {
                key.DeleteValue("Phrasey", false);
            }
        });
    }
}
