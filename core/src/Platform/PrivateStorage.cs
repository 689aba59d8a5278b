/*
 * Creates a data folder whose access rules are set here alone: inherited rules are cut off and
 * replaced by full control for SYSTEM and Administrators (the service's machine-wide folder) or
 * for the current user and SYSTEM (the app's per-user folder). The rules reach every file and
 * subfolder, and are applied again when the folder already exists.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DiscordBypass.Platform;

[SupportedOSPlatform("windows")]
public static class PrivateStorage
{
    public static void EnsureDirectory(string path, bool machine)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var owners = machine
            ? new[] { system, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) }
            : new[] { WindowsIdentity.GetCurrent().User!, system };
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in owners)
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(path).SetAccessControl(security);
    }
}
