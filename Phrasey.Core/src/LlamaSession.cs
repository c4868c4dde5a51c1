/*
 * Starts the server executable on a loopback port chosen by the operating system. It polls /health
 * every 200 ms until it gets 200 OK, and only then records the endpoint that GenerateAsync posts
 * chat requests to. StartAsync first tears down any earlier process, and Stop clears the endpoint
 * before killing it, so a session is usable only after a completed start. Failures in starting or
 * in a request reach callers as IOException with a user-facing message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Phrasey.Core;

/// <summary>
/// Runs llama.cpp's llama-server on a free loopback port and talks to its HTTP interface.
/// </summary>
public sealed class LlamaSession(string executable, Action<Process> attach) : IDisposable
{
    /// <summary>
    /// No client timeout is set, so a long generation ends only through the cancellation token or a
    /// failure.
    /// </summary>
    readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
    Process? process;
    Uri? endpoint;

    /// <summary>
    /// A runtime that dies after starting leaves endpoint set, so the process check is what turns
    /// this false.
    /// </summary>
    public bool IsReady => endpoint != null && process is { HasExited: false };

    public async Task StartAsync(string model, CancellationToken cancellation)
    {
        // A runtime that died is cleared here, so the next preparation starts a fresh one.
        Stop();
        // Port 0 makes the system choose a free port, and the listener is stopped at once to leave
        // that port for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // The context is set rather than taken from the model, whose own is far larger than the
        // engine's longest request (a 4096-token answer and its prompt) and than a PC's memory.
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "-m", model, "-c", "8192", "--host", "127.0.0.1", "--port", port.ToString() } };
        try { process = Process.Start(start) ?? throw new Win32Exception(); }
        catch (Win32Exception) { throw new IOException("Не удалось запустить переводчик: не найден llama-server в папке Runtime."); }
        attach(process);
        var address = new Uri($"http://127.0.0.1:{port}/");
        // Any failure during the wait, cancellation included, kills the half-started process and
        // rethrows, so endpoint stays null.
        try
        {
            while (true)
            {
                if (process.HasExited) throw new IOException("Переводчик остановился при запуске. Проверь папку Runtime и повтори загрузку.");
                // A refused connection while the server is still binding, or any status other than
                // 200, just leads to another poll.
                try { using var health = await client.GetAsync(new Uri(address, "health"), cancellation); if (health.StatusCode == HttpStatusCode.OK) break; }
                catch (HttpRequestException) { }
                await Task.Delay(200, cancellation);
            }
        }
        catch { Stop(); throw; }
        endpoint = address;
    }

    public async Task<string> GenerateAsync(string system, string user, int maxTokens, CancellationToken cancellation)
    {
        var address = endpoint ?? throw new IOException("Переводчик не запущен. Попробуй ещё раз.");
        try
        {
            using var response = await client.PostAsJsonAsync(new Uri(address, "v1/chat/completions"), new { messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } }, max_tokens = maxTokens, temperature = 0.2 }, cancellation);
            response.EnsureSuccessStatusCode();
            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
            // Missing properties, wrong kinds or an empty choices array throw the exceptions
            // filtered below and become IOException. Cancellation is not in the filter and passes
            // through unchanged.
            return reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        { throw new IOException("Переводчик не ответил. Попробуй ещё раз.", error); }
    }

    void Stop()
    {
        endpoint = null;
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose(); process = null;
    }

    public void Dispose() { Stop(); client.Dispose(); }
}
