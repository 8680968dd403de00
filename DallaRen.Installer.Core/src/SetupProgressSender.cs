using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace DallaRen.Installer;

// The hidden installer lets Setup own the one UAC prompt.  Child progress is intentionally a small
// pure state packet; Setup owns every localized pixel and never displays child-provided prose.
public sealed class SetupProgressSender : IAsyncDisposable
{
    private readonly string name;
    /// <summary>
    /// Capacity one with DropOldest keeps only the newest unsent packet, so Report never blocks on
    /// a slow or absent Setup and intermediate states are simply overwritten.
    /// </summary>
    private readonly Channel<SetupProgressMessage> messages = Channel.CreateBounded<SetupProgressMessage>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    private readonly CancellationTokenSource stop = new();
    private readonly Task writer;
    private readonly object reportLock = new();
    private long sequence;
    private SetupProgressMessage? last;

    public SetupProgressSender(string token)
    {
        name = SetupProgressMessage.PipeName(token);
        writer = Write();
    }

    public void Report(InstallSnapshot snapshot)
    {
        lock (reportLock)
        {
            // The candidate takes sequence + 1, but the counter advances only once the packet
            // passes the checks below, so rejected snapshots never consume a number.
            var next = SetupProgressMessage.FromSnapshot(snapshot, sequence + 1);
            if (next is null) return;
            // A packet with the same stage and percent as the last accepted one is skipped; a
            // percent change within a stage still goes out.
            if (last is not null && last.Stage == next.Stage && last.Percent == next.Percent) return;
            sequence++;
            last = next;
            messages.Writer.TryWrite(next);
        }
    }

    private async Task Write()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", name, PipeDirection.Out,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // If Setup is not listening within 1500 ms, the exception ends the writer silently and
            // later reports just fill the channel.
            await pipe.ConnectAsync(1500, stop.Token);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true)
            {
                AutoFlush = true,
            };
            await foreach (var message in messages.Reader.ReadAllAsync(stop.Token))
                await writer.WriteLineAsync(
                    JsonSerializer.Serialize(message).AsMemory(),
                    stop.Token);
        }
        catch (Exception)
        {
            // The completed child journal plus exit code remains authoritative; Setup times out
            // only for its own optional progress indicator.
        }
    }

    public async ValueTask DisposeAsync()
    {
        messages.Writer.TryComplete();
        // Completing the channel lets the loop drain and exit normally; the 250 ms cancellation
        // bounds the wait if the pipe write hangs.
        stop.CancelAfter(250);
        await writer;
        stop.Dispose();
    }
}
