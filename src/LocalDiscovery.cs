/*
 * Answers UDP discovery probes on a fixed port with a JSON reply carrying the nonce, the pin, the
 * link server port and the host address. The constructor binds the socket and starts a background
 * receive loop. DisposeAsync cancels that loop, closes the shared socket and waits for the loop to
 * end before releasing the cancellation source.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MiviVel;

internal sealed class LocalDiscovery : IAsyncDisposable {
    public const int Port = 48173;
    private readonly Socket socket;
    private readonly Task loop;
    private readonly CancellationTokenSource lifetime = new();

    public LocalDiscovery(LinkNetwork network, string pin) {
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try {
            socket.ExclusiveAddressUse = true;
            // Packet information fills PacketInformation.Interface in each receive result, which
            // the filter below compares with the network's interface index.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            // The loop starts only after Bind succeeds; if any step throws, the catch releases
            // both the socket and the token source.
            loop = RunAsync(network, pin, lifetime.Token);
        } catch {
            socket.Dispose();
            lifetime.Dispose();
            throw;
        }
    }

    private async Task RunAsync(LinkNetwork network, string pin, CancellationToken cancellation) {
        byte[] data = new byte[512];
        Dictionary<IPAddress, long> recent = [];
        // Start tick and accepted count of the current one-second window, shared by all senders.
        long window = 0;
        int count = 0;
        try {
            while (!cancellation.IsCancellationRequested) {
                SocketReceiveMessageFromResult received;
                try {
                    received = await socket.ReceiveMessageFromAsync(
                        data.AsMemory(), SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellation);
                } catch (SocketException) when (!cancellation.IsCancellationRequested) {
                    // The short pause keeps a repeating socket error from spinning the loop.
                    await Task.Delay(100, cancellation);
                    continue;
                }
                // A valid probe is exactly 46 bytes: the 14-character prefix plus a 32-digit hex
                // nonce. Loopback senders skip the interface check.
                if (received.ReceivedBytes != 46 || received.RemoteEndPoint is not IPEndPoint remote ||
                    !network.Allows(remote.Address) || !IPAddress.IsLoopback(remote.Address) &&
                    received.PacketInformation.Interface != network.InterfaceIndex) continue;
                string value = Encoding.ASCII.GetString(data, 0, received.ReceivedBytes);
                if (!value.StartsWith("KL-DISCOVER/1 ", StringComparison.Ordinal)) continue;
                string nonce = value[14..];
                if (nonce.Length != 32 || nonce.Any(c => !char.IsAsciiHexDigit(c))) continue;
                long now = Environment.TickCount64;
                if (now - window > 1000) { window = now; count = 0; }
                // The count rises before the per-address check, so repeats dropped within 900 ms
                // still use up the 20 per second; a probe at tick 5000 after one from the same
                // address at 4500 is dropped.
                if (++count > 20 || recent.TryGetValue(remote.Address, out long last) && now - last < 900) continue;
                // Clearing the whole map once it holds more than 128 addresses bounds its size,
                // but it also forgets every recent sender.
                if (recent.Count > 128) recent.Clear();
                recent[remote.Address] = now;
                if (!network.IsCurrent()) continue;
                byte[] answer = JsonSerializer.SerializeToUtf8Bytes(new { v = 1, nonce, pin, port = LinkServer.Port, host = network.Address.ToString() }, HostState.Json);
                try {
                    await socket.SendToAsync(answer, SocketFlags.None, remote, cancellation);
                } catch (SocketException) when (!cancellation.IsCancellationRequested) { }
            }
        } catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    public async ValueTask DisposeAsync() {
        lifetime.Cancel();
        socket.Dispose();
        // Cancelling and closing the socket unblocks the pending receive, whose exceptions the
        // loop absorbs; awaiting the loop first keeps the token source alive while the loop still
        // uses it.
        await loop;
        lifetime.Dispose();
    }
}
