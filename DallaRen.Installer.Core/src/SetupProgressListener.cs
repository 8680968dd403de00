/*
 * Listens on a current-user named pipe for newline-delimited JSON progress messages and hands each
 * accepted one to a callback. The constructor creates the single-instance server pipe and starts
 * the reading task at once. DisposeAsync cancels that task, closes the pipe and waits for the task
 * to end.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Text.Json;

namespace DallaRen.Installer;

/// Client-owned current-user pipe. A stale one only silences updates; it cannot affect
/// an enrollment whose final result is still taken from the elevated process exit.
public sealed class SetupProgressListener : IAsyncDisposable
{
    static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    readonly NamedPipeServerStream pipe;
    readonly CancellationTokenSource stop = new();
    readonly Task reader;
    /// <summary>
    /// Returns null instead of throwing when creating the pipe fails with an IO or access error, so
    /// the caller can go on without progress updates.
    /// </summary>
    public static SetupProgressListener? TryCreate(string token, Action<SetupProgressMessage> receive)
    {
        try
        {
            return new SetupProgressListener(token, receive);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public SetupProgressListener(string token, Action<SetupProgressMessage> receive)
    {
        pipe = new NamedPipeServerStream(
            SetupProgressMessage.PipeName(token), PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 4096, 4096);
        reader = Read(receive);
    }

    async Task Read(Action<SetupProgressMessage> receive)
    {
        try
        {
            await pipe.WaitForConnectionAsync(stop.Token);
            var pending = new ArrayBufferWriter<byte>();
            var buffer = new byte[1024];
            // Starts at zero, so the first delivered message needs a sequence of at least one.
            var sequence = 0L;
            while (!stop.IsCancellationRequested)
            {
                var count = await pipe.ReadAsync(buffer, stop.Token);
                if (count == 0) break;
                for (var index = 0; index < count; index++)
                {
                    if (buffer[index] == '\n')
                    {
                        try
                        {
                            var value = JsonSerializer.Deserialize<SetupProgressMessage>(pending.WrittenSpan, json);
                            // Only valid messages with a higher sequence than the last delivered
                            // one pass: after 5, a repeated 5 or a late 3 is dropped. A throw from
                            // receive reaches the outer catch and ends reading.
                            if (value is not null && value.IsValid && value.Sequence > sequence)
                            {
                                sequence = value.Sequence;
                                receive(value);
                            }
                        }
                        catch (JsonException) { }
                        pending.Clear();
                        continue;
                    }
                    // A line that reaches 1024 bytes without a newline ends reading for good.
                    if (pending.WrittenCount >= 1024) return;
                    pending.GetSpan(1)[0] = buffer[index];
                    pending.Advance(1);
                }
            }
        }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and disposing the pipe first unblocks a pending wait or read. The reader
        // swallows the resulting exception, so awaiting it is quiet, and only then is the token
        // source disposed.
        stop.Cancel();
        pipe.Dispose();
        await reader;
        stop.Dispose();
    }
}
