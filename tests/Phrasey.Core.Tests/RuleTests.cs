/*
 * These tests run ModelDownload against an in-memory HttpMessageHandler serving 1000 known bytes.
 * VocabularyStore and Preferences are tested on files in a temporary folder, and
 * Correction.Validate and TranslationEngine.ParseExamples on fixed strings. The download tests
 * cover a fresh download, resuming a .partial file, restarting when ranges are ignored, cleanup
 * after a hash mismatch, and skipping the network once the marker exists.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Phrasey.Core;

namespace Phrasey.Core.Tests;

public sealed class ModelDownloadTests : IDisposable
{
    static readonly byte[] Bytes = [.. Enumerable.Range(0, 1000).Select(x => (byte)(x * 7))];
    /// <summary>
    /// Size and SHA-256 come from these bytes, so only an exact copy passes verification.
    /// </summary>
    static readonly ModelSpec Spec = new("owner/model", "rev1", "model.gguf", Bytes.Length, Convert.ToHexString(SHA256.HashData(Bytes)));
    readonly string folder = Directory.CreateTempSubdirectory("phrasey-download").FullName;
    string Model => Path.Combine(folder, Spec.File);

    /// <summary>Serves the bytes, from the requested offset with 206 when it honours ranges.</summary>
    sealed class Server(byte[] bytes, bool ranges) : HttpMessageHandler
    {
        public readonly List<long?> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Requests records the Range start of each request, or null when none was sent.
            var from = request.Headers.Range?.Ranges.First().From;
            Requests.Add(from);
            // Without range support, the whole content goes back with 200 even when a Range was
            // asked. With it, a request from 400 gets bytes 400–999 with Content-Range
            // 400-999/1000.
            var start = ranges ? from ?? 0 : 0;
            var response = new HttpResponseMessage(start > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(bytes[(int)start..]) };
            if (start > 0) response.Content.Headers.ContentRange = new(start, bytes.Length - 1, bytes.Length);
            return Task.FromResult(response);
        }
    }

    async Task<Server> Download(Server server)
    {
        Assert.Equal(Model, await new ModelDownload(new HttpClient(server)).PrepareAsync(folder, Spec, null, default));
        return server;
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task VerifiesAndMarksAFreshDownload()
    {
        // A fresh download makes a single request with no Range.
        Assert.Equal([null], (await Download(new Server(Bytes, true))).Requests);
        Assert.Equal(Bytes, File.ReadAllBytes(Model));
        Assert.Equal(Spec.Sha256, JsonDocument.Parse(File.ReadAllText(Model + ".verified.json")).RootElement.GetProperty("Hash").GetString());
    }

    [Fact]
    public async Task ResumesAPartialFileFromA206Reply()
    {
        // A 400-byte .partial holding the correct first bytes leads to one request from offset
        // 400, and the joined result equals the full content.
        File.WriteAllBytes(Model + ".partial", Bytes[..400]);
        Assert.Equal([400L], (await Download(new Server(Bytes, true))).Requests);
        Assert.Equal(Bytes, File.ReadAllBytes(Model));
    }

    [Fact]
    public async Task RestartsFromZeroOnA200Reply()
    {
        // The partial file here is zeros, and the server answers the Range request with 200 and
        // the whole content. The download must write from zero rather than append, or the hash
        // would fail.
        File.WriteAllBytes(Model + ".partial", new byte[400]);
        Assert.Equal([400L], (await Download(new Server(Bytes, false))).Requests);
        Assert.Equal(Bytes, File.ReadAllBytes(Model));
    }

    [Fact]
    public async Task DeletesThePartialFileAndThrowsOnWrongBytes()
    {
        // Reversed bytes fail the hash, and neither the .partial nor the model file may remain.
        await Assert.ThrowsAsync<IOException>(() => Download(new Server([.. Bytes.Reverse()], true)));
        Assert.False(File.Exists(Model + ".partial"));
        Assert.False(File.Exists(Model));
    }

    [Fact]
    public async Task TrustsTheMarkerWithoutARequest()
    {
        await Download(new Server(Bytes, true));
        // After a verified download, a second call with an empty server makes no request at all.
        Assert.Empty((await Download(new Server([], true))).Requests);
    }
}

public sealed class StoreTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("phrasey-store").FullName;
    string File(string name) => Path.Combine(folder, name);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ResavingAKeyKeepsIdCreatedAtMeaningAndExamples()
    {
        var store = new VocabularyStore(File("vocabulary.json"));
        // The second key differs only in case and in a double space, and its language code only in
        // case, yet it counts as the same entry. It keeps the first entry's id, date, meaning and
        // examples and replaces only the translation.
        var first = store.Save(VocabularyEntry.Create("Call it  a day", "Закончить", "en", "ru", null, "to stop working", [new("Let's call it a day.", "Давай закончим.")]));
        var second = store.Save(VocabularyEntry.Create("call it a day", "Хватит", "EN", "ru"));
        Assert.Equal((first.Id, first.CreatedAt, first.Meaning, first.Examples), (second.Id, second.CreatedAt, second.Meaning, second.Examples));
        Assert.Equal("Хватит", Assert.Single(new VocabularyStore(File("vocabulary.json")).Entries).Translation);
    }

    [Fact]
    public void AnInvalidFileSetsLoadErrorStaysAndRefusesSave()
    {
        // Loading this file sets LoadError, Save then throws, and the file's text must stay
        // exactly as written.
        System.IO.File.WriteAllText(File("vocabulary.json"), "{\"Version\":2,\"Entries\":[]}");
        var store = new VocabularyStore(File("vocabulary.json"));
        Assert.NotNull(store.LoadError);
        Assert.Throws<InvalidDataException>(() => store.Save(VocabularyEntry.Create("word", "слово", "en", "ru")));
        Assert.Equal("{\"Version\":2,\"Entries\":[]}", System.IO.File.ReadAllText(File("vocabulary.json")));
    }

    [Fact]
    public void RemovePersists()
    {
        var store = new VocabularyStore(File("vocabulary.json"));
        var kept = store.Save(VocabularyEntry.Create("one", "один", "en", "ru"));
        store.Remove(store.Save(VocabularyEntry.Create("two", "два", "en", "ru")).Id);
        Assert.Equal(kept.Id, Assert.Single(new VocabularyStore(File("vocabulary.json")).Entries).Id);
    }

    [Fact]
    public void AMalformedPreferencesFileGivesDefaults()
    {
        // Truncated JSON gives the default record, compared by value.
        System.IO.File.WriteAllText(File("preferences.json"), "{\"ReadingLanguage\":");
        Assert.Equal(new Preferences(), Preferences.Load(File("preferences.json")));
    }
}

public sealed class OutputTests
{
    [Fact]
    public void CorrectionUnwrapsJsonAndRefusesAChangedNumber()
    {
        // The JSON wrapper is unwrapped and the surrounding spaces are trimmed.
        Assert.Equal("Hello.", Correction.Validate("hello", "{\"text\":\" Hello. \"}"));
        // Changing "3.5" to "3,5" alters a number, which the check refuses.
        Assert.Throws<InvalidDataException>(() => Correction.Validate("I have 3.5 cats", "I have 3,5 cats."));
    }

    [Fact]
    public void ExamplesNeedThreeDistinctNumberedLines()
    {
        // Blank lines are skipped and the "1. " numbering is stripped.
        Assert.Equal(["A.", "B.", "C."], TranslationEngine.ParseExamples("1. A.\n\n2. B.\n3. C.\n"));
        Assert.Throws<InvalidDataException>(() => TranslationEngine.ParseExamples("1. A.\n2. B."));
        // Lines that differ only in case count as duplicates.
        Assert.Throws<InvalidDataException>(() => TranslationEngine.ParseExamples("1. Go now.\n2. go now.\n3. C."));
    }
}
