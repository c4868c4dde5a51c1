/*
 * Fetches a model file into a directory and returns its path once its size and SHA-256 hash match
 * the ModelSpec. A finished file is reused without rehashing when a JSON marker beside it records
 * the same revision, hash, size and last-write time. Otherwise the file is rehashed and either
 * remarked or deleted. Downloads go to a .partial file that can be resumed with an HTTP Range
 * request, then hashed, moved over the final path and marked. Network stalls become IOExceptions,
 * while the caller's cancellation propagates unchanged.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Phrasey.Core;

public sealed class ModelDownload
{
    private HttpClient client;

    public ModelDownload(HttpClient client)
    {
        this.client = client;
    }

    public async Task<string> PrepareAsync(string directory, ModelSpec model, IProgress<Preparation>? progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, model.File);
        var marker = $"{path}.verified.json";
        // Only a file of exactly the expected size is considered. A missing, unreadable or
        // malformed marker falls through the empty catch to a full rehash.
        if (File.Exists(path) && new FileInfo(path).Length == model.Bytes)
        {
            try
            {
                var old = JsonSerializer.Deserialize<Marker>(await File.ReadAllTextAsync(marker, cancellation));
                if (old?.Revision == model.Revision && old.Hash == model.Sha256 && old.Bytes == model.Bytes && old.ModifiedTicks == File.GetLastWriteTimeUtc(path).Ticks) return path;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            progress?.Report(new("checking", model.Bytes, model.Bytes));
            if (await Valid(path, model, cancellation)) { await Mark(path, marker, model, cancellation); return path; }
            // A hash mismatch deletes the file, so the download below starts again from any
            // partial data.
            File.Delete(path);
        }

        var partial = $"{path}.partial";
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial file longer than the model cannot be resumed, so it is discarded.
        if (have > model.Bytes) { File.Delete(partial); have = 0; }
        // Requires the remaining bytes plus a 128 MiB margin. For example, a 1000 MiB model with
        // 400 MiB already downloaded needs 728 MiB free.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace < model.Bytes - have + 128L * 1024 * 1024) throw new IOException("Для переводчика не хватает свободного места. Освободи около 3 ГБ и повтори загрузку.");
        progress?.Report(new("downloading", have, model.Bytes));
        if (have < model.Bytes)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, model.DownloadUri);
            // Asks for bytes from have to the end, so 500 bytes on disk gives "bytes=500-".
            if (have > 0) request.Headers.Range = new(have, null);
            using var activity = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            HttpResponseMessage response;
            try
            {
                // This timeout covers only connecting and receiving headers. The linked source
                // lets the filter tell a timeout apart from caller cancellation.
                activity.CancelAfter(TimeSpan.FromSeconds(45));
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, activity.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("Не удалось подключиться для загрузки. Проверь интернет и нажми «Повторить»."); }
            using (response)
            {
                response.EnsureSuccessStatusCode();
                // A 206 response must start exactly at have. A 200 response means the server sent
                // the whole file, so have is reset and the partial file is rewritten from zero.
                if (have > 0 && response.StatusCode == HttpStatusCode.PartialContent) { if (response.Content.Headers.ContentRange?.From != have) throw new IOException("Не удалось продолжить загрузку. Попробуй ещё раз."); }
                else if (response.StatusCode == HttpStatusCode.OK) have = 0;
                else throw new IOException("Сервер загрузки прислал неожиданный ответ. Попробуй ещё раз.");

                await using var input = await response.Content.ReadAsStreamAsync(cancellation);
                await using (var output = new FileStream(partial, have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read, 128 * 1024, true))
                {
                    var buffer = new byte[128 * 1024];
                    var shown = Environment.TickCount64;
                    while (true)
                    {
                        int read;
                        // A fresh 45-second token for each read limits each chunk, not the whole
                        // transfer.
                        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                        stalled.CancelAfter(TimeSpan.FromSeconds(45));
                        try { read = await input.ReadAsync(buffer.AsMemory(), stalled.Token); }
                        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("Загрузка остановилась из-за сети. Нажми «Повторить»: скачанное сохранено."); }
                        if (read == 0) break;
                        have += read;
                        // Checked before writing, so an oversized body never grows the partial
                        // file past the expected size.
                        if (have > model.Bytes) throw new IOException("Размер файла переводчика не совпал. Попробуй ещё раз.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                        // Progress reports are throttled to about one per 100 ms.
                        if (Environment.TickCount64 - shown > 100) { progress?.Report(new("downloading", have, model.Bytes)); shown = Environment.TickCount64; }
                    }
                    await output.FlushAsync(cancellation);
                }
            }
        }

        progress?.Report(new("checking", have, model.Bytes));
        // A body that ends short also lands here, and its partial file is deleted rather than kept
        // for resuming.
        if (have != model.Bytes || !await Valid(partial, model, cancellation)) { File.Delete(partial); throw new IOException("Файл переводчика загрузился не полностью или повредился. Повтори загрузку."); }
        File.Move(partial, path, true);
        await Mark(path, marker, model, cancellation);
        return path;
    }

    /// <summary>
    /// Hashes the whole file with a 1 MiB buffer and compares hex case-insensitively, so the spec
    /// hash may be in either case.
    /// </summary>
    private static async Task<bool> Valid(string path, ModelSpec model, CancellationToken cancellation)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var hash = await SHA256.HashDataAsync(stream, cancellation);
        return Convert.ToHexString(hash).Equals(model.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static Task Mark(string path, string marker, ModelSpec model, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The write time is read after the move, so the next call's marker comparison matches the
        // final file.
        AtomicFile.Write(marker, JsonSerializer.Serialize(new Marker(model.Revision, model.Sha256, model.Bytes, File.GetLastWriteTimeUtc(path).Ticks)));
        return Task.CompletedTask;
    }

    private sealed record Marker(string Revision, string Hash, long Bytes, long ModifiedTicks);
}
