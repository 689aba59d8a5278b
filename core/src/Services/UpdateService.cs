/*
 * Checks a small JSON feed, {"version":"2.1.0","installer":"https://…/setup.exe"}, for a release
 * newer than the running app, streams its installer to a temporary file with percent progress,
 * and starts it. The feed address is FeedAddress unless the constructor is given another one.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;

namespace DiscordBypass.Services;

public sealed record UpdateRelease(string Version, Uri Installer);

public sealed class UpdateService(Uri? feed = null)
{
    /// <summary>
    /// Where the release feed is published; the README says how to host it.
    /// </summary>
    public const string FeedAddress = "https://updates.example.com/discord-bypass/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly Uri address = feed ?? new Uri(FeedAddress);

    /// <summary>
    /// Major, minor and build of the entry assembly, such as "2.0.0".
    /// </summary>
    public static string CurrentVersionString { get; } =
        ((Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    public async Task<UpdateRelease?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var release = await Http.GetFromJsonAsync<UpdateRelease>(address, cancellationToken)
            ?? throw new InvalidDataException("Güncelleme bilgisi okunamadı.");
        return Version.Parse(release.Version) > Version.Parse(CurrentVersionString) ? release : null;
    }

    public async Task<string> DownloadUpdateAsync(UpdateRelease release, Action<int> percent, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(release.Installer, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        var path = Path.Combine(Path.GetTempPath(), $"DiscordBypass-{release.Version}-setup.exe");
        int read, reported = -1;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                // Progress is reported only when the whole percent changes and the size is known.
                if (length > 0 && (int)(done * 100 / length.Value) is var now && now != reported) percent(reported = now);
            }
        }
        if (reported != 100) percent(100);
        return path;
    }

    public void LaunchInstaller(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
