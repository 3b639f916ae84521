using System.IO;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace LormeVel;

/// <summary>
/// One running instance per user and session: a named mutex marks it, and a named pipe open only
/// to the same user carries the arguments of later starts to it.
/// </summary>
internal sealed class InstanceBroker : IDisposable
{
    /// <summary>Requests over 256 KiB are dropped; a full command line needs far less.</summary>
    private const int MaxRequest = 262_144;
    private static readonly string Name = "lormeVel-" + WindowsIdentity.GetCurrent().User?.Value + "-" + Process.GetCurrentProcess().SessionId;
    private readonly Mutex _mutex = new(false, Name);
    private bool _owned;

    /// <summary>Whether this process is (or within the timeout becomes) the running instance.</summary>
    internal bool Own(int timeout)
    {
        // An instance that ended without releasing leaves an abandoned mutex, which is owned now.
        try { return _owned = _owned || _mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return _owned = true; }
    }

    /// <summary>
    /// Hands the arguments to the running instance and returns its answer, or null when none was
    /// listening (still starting or already gone).
    /// </summary>
    internal bool? Send(string[] args)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(args);
        if (data.Length > MaxRequest) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(1000);
            pipe.Write(BitConverter.GetBytes(data.Length));
            pipe.Write(data);
            pipe.Flush();
            // A pipe closed without an answer counts as a refusal.
            return pipe.ReadByte() == 1;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Serves one request after another on a background loop: the length-prefixed JSON array
    /// goes to accept, and its answer goes back as one byte.
    /// </summary>
    internal void Listen(Func<string[], Task<bool>> accept) => _ = Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                // A sender gets ten seconds to write its request.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                byte[] length = new byte[4];
                await pipe.ReadExactlyAsync(length, limit.Token);
                int size = BitConverter.ToInt32(length);
                if (size is < 0 or > MaxRequest) continue;
                byte[] data = new byte[size];
                await pipe.ReadExactlyAsync(data, limit.Token);
                bool answer = await accept(JsonSerializer.Deserialize<string[]>(data) ?? []);
                pipe.WriteByte(answer ? (byte)1 : (byte)0);
                pipe.WaitForPipeDrain();
            }
            // A broken request is dropped. The pause keeps a pipe that cannot be created yet (the
            // previous instance still ending) from spinning.
            catch (Exception) { await Task.Delay(200); }
        }
    });

    public void Dispose()
    {
        if (_owned) _mutex.ReleaseMutex();
        _owned = false;
        _mutex.Dispose();
    }
}
