/*
 * The app's side of the tunnel service's pipe. The first request connects, with a timeout, and
 * the connection then stays open, because the service stops the engine when it closes. Each
 * request is written and its response read through BrokerProtocol; a refused request throws
 * with the service's error text.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DiscordBypass.Core;

namespace DiscordBypass.Services;

public sealed class TunBrokerClient(AppPaths paths) : IDisposable
{
    private readonly NamedPipeClientStream pipe = new(".", BrokerProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private bool connected;

    public async Task<BrokerResponse> SendAsync(BrokerRequest request, CancellationToken token)
    {
        if (!connected)
        {
            if (!File.Exists(Path.Combine(paths.InstallDirectory, "DiscordBypass.TunService.exe")))
                throw new FileNotFoundException("TUN servisi kurulu değil. Uygulamayı kurulum klasöründen başlatın.");
            try { await pipe.ConnectAsync(5000, token); }
            catch (TimeoutException) { throw new IOException("TUN servisi yanıt vermiyor. Servisin çalıştığını denetleyin."); }
            connected = true;
        }
        await BrokerProtocol.WriteAsync(pipe, request, token);
        var response = await BrokerProtocol.ReadAsync<BrokerResponse>(pipe, token);
        return response.Ok ? response : throw new IOException(response.Error);
    }

    public void Dispose() => pipe.Dispose();
}
