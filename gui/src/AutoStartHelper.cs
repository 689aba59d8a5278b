/*
 * Turns starting with Windows on or off through a value under the current user's Run registry key.
 * The stored command launches this executable with --minimized, so App starts in the tray.
 * IsAutoStartEnabled only checks that a string value exists; it does not compare the path.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace DiscordBypass
{
    public static class AutoStartHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DiscordBypassV2";

        public static bool IsAutoStartEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }

        /// <summary>
        /// Returns false instead of throwing when the registry cannot be opened or written.
        /// </summary>
        public static bool SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (enable)
                {
                    // The quotes keep a path that contains spaces as one program path, and
                    // "--minimized" is one of the flags App accepts.
                    string command = "\"" + Environment.ProcessPath + "\" --minimized";
                    key.SetValue(ValueName, command, RegistryValueKind.String);
                }
                else
                {
                    // Passing false for throwOnMissingValue lets disabling succeed when the value
                    // is already absent.
                    key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
