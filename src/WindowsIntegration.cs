/*
 * The two places where the program changes Windows itself: the desktop wallpaper, set through
 * user32, and the Run key under HKCU that starts "WallRove --startup" when the user signs in.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NorvaNo;

internal static class WindowsIntegration
{
    private const uint SetDeskWallpaper = 0x0014;
    private const uint UpdateIniFile = 0x01;
    private const uint SendChange = 0x02;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);

    public static void Apply(string file)
    {
        if (!SystemParametersInfo(SetDeskWallpaper, 0, file, UpdateIniFile | SendChange))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue("WallRove", $"\"{Environment.ProcessPath}\" --startup");
        else key.DeleteValue("WallRove", false);
    }
}
