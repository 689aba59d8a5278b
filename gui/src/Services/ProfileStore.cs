/*
 * Keeps the one server profile in the data folder, encrypted with DPAPI for the current Windows
 * user, so another account or machine cannot read the key. Load gives null when no profile was
 * saved and checks what it reads through ConnectionProfile.Parse; Save validates first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed class ProfileStore(AppPaths paths)
{
    private string FilePath => Path.Combine(paths.DataDirectory, "profile.dat");

    public ConnectionProfile? Load()
    {
        if (!File.Exists(FilePath)) return null;
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(FilePath)), null, DataProtectionScope.CurrentUser);
        return ConnectionProfile.Parse(Encoding.UTF8.GetString(bytes));
    }

    public void Save(ConnectionProfile profile)
    {
        profile.Validate();
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(profile), null, DataProtectionScope.CurrentUser);
        AtomicFile.Write(FilePath, Convert.ToBase64String(bytes));
    }
}
