/*
 * Checks who is on the other end of a named pipe: the client's process id comes from Windows,
 * and that process's image path must equal the expected executable, ignoring case. Any other
 * client is refused with UnauthorizedAccessException before a request is read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DiscordBypass.Platform;

[SupportedOSPlatform("windows")]
public static class PipeIdentity
{
    public static void VerifyPeer(NamedPipeServerStream pipe, string expectedPath)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var id)) throw new Win32Exception();
        using var process = Process.GetProcessById((int)id);
        if (!string.Equals(process.MainModule?.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Pipe client is not the installed application.");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
}
