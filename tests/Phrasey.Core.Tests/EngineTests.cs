/*
 * Each test builds a TranslationEngine over a temporary folder that Engine() fills with a model
 * file and its verification marker. The session launches the llama-server stub, and its attach
 * callback stores the process in runtime. Expected strings are traced through the stub's fixed
 * replies, where a translation comes back as "[Language] text". Dispose deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Phrasey.Core;

namespace Phrasey.Core.Tests;

/// <summary>
/// The jobs through TranslationEngine, with a real LlamaSession running stubs/llama-server on a
/// model that an earlier start verified (a sparse file and its marker).
/// </summary>
public sealed class EngineTests : IDisposable
{
    static readonly string Stub = Path.Combine(AppContext.BaseDirectory, "llama-server");
    const string Context = "We sat on the bank of the river.";
    readonly string folder = Directory.CreateTempSubdirectory("phrasey-engine").FullName;
    Process? runtime;

    TranslationEngine Engine()
    {
        var spec = ModelSpec.Default;
        var path = Path.Combine(folder, spec.File);
        // SetLength gives the file the spec's full size without writing its content.
        using (var file = File.Create(path)) file.SetLength(spec.Bytes);
        // The marker's fields are taken from the spec and from the file's last-write time after
        // sizing, so they match the file as it stands.
        File.WriteAllText(path + ".verified.json", JsonSerializer.Serialize(new { spec.Revision, Hash = spec.Sha256, spec.Bytes, ModifiedTicks = File.GetLastWriteTimeUtc(path).Ticks }));
        return new TranslationEngine(folder, new LlamaSession(Stub, process => runtime = process));
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task TranslatesAWordThroughItsParaphraseInContextAndCachesIt()
    {
        using var engine = Engine();
        var first = await engine.TranslateAsync("bank", "ru", Context, default);
        // The stub's synonym reply replaces "bank" in the context with "…", and the translate
        // reply prefixes "[Russian]". The second call must return the very same object.
        Assert.Equal("[Russian] the word in \"We sat on the … of the river.\"", first.Text);
        Assert.Same(first, await engine.TranslateAsync("bank", "ru", Context, default));
    }

    [Fact]
    public async Task ExplainsIntoRussianThroughTheLocalizeRequest()
    {
        using var engine = Engine();
        Assert.Equal($"[Russian] \"bank\" is used as in \"{Context}\".", await engine.ExplainAsync("bank", Context, "ru", default));
    }

    [Fact]
    public async Task ProofreadsAChangedAndAnUnchangedText()
    {
        using var engine = Engine();
        // The stub trace goes like this. Collapsing spaces gives "i have 3.5 apples", then
        // capitalising and adding a stop gives the expected result. Whitespace counts 4 vs 3,
        // capitals 0 vs 1 and the last characters 's' vs '.' all differ, which names all three
        // changes.
        var changed = await engine.ProofreadAsync("i have 3.5  apples", "ru", default);
        Assert.True(changed.HasChanges);
        Assert.Equal("I have 3.5 apples.", changed.Corrected);
        Assert.Equal("[Russian] Corrected spacing and capital letters and the final stop: \"I have 3.5 apples.\".", changed.Explanation);
        var unchanged = await engine.ProofreadAsync("All good.", "ru", default);
        Assert.False(unchanged.HasChanges);
        // For Russian the unchanged result is a fixed Russian sentence. For German the English
        // sentence comes back translated by the stub.
        Assert.Equal("Изменений не предложено.", unchanged.Explanation);
        Assert.Equal("[German] No changes suggested.", (await engine.ProofreadAsync("All good.", "de", default)).Explanation);
    }

    [Fact]
    public async Task GivesThreeTranslatedExamples()
    {
        using var engine = Engine();
        var examples = await engine.ExamplesAsync("call it a day", null, "ru", default);
        Assert.Equal(3, examples.Length);
        Assert.All(examples, x => { Assert.Contains("call it a day", x.Sentence); Assert.Equal("[Russian] " + x.Sentence, x.Translation); });
    }

    [Fact]
    public async Task PreparesWithLoadingThenReady()
    {
        using var engine = Engine();
        var phases = new List<string>();
        engine.Progress += value => phases.Add(value.Phase);
        await engine.PrepareAsync(default);
        // No downloading or checking phase appears, since the marker matches the file.
        Assert.Equal(["loading", "ready"], phases);
        Assert.True(engine.Ready);
    }

    [Fact]
    public async Task RefusesExamplesWithoutARecognisedConstructionsForm()
    {
        using var engine = Engine();
        // The padded, mixed-case name still matches "passive infinitive" after Trim and
        // ToLowerInvariant. The stub's examples contain no "to be", so the check fails and the
        // engine throws.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => engine.ExamplesAsync(" Passive Infinitive ", null, "ru", default));
        Assert.Contains("нужной конструкции", error.Message);
        Assert.True(GrammarConstruction.From("passive infinitive")!.Accepts(["It has to be done.", "The form is to be signed.", "He wants to be seen."]));
    }

    [Fact]
    public async Task StartsTheRuntimeAgainAfterItDied()
    {
        using var engine = Engine();
        await engine.PrepareAsync(default);
        // Killing the process leaves the session not ready. The next request must start a new
        // runtime before translating.
        runtime!.Kill();
        await runtime.WaitForExitAsync();
        Assert.False(engine.Ready);
        Assert.Equal("[German] Hello", (await engine.TranslateAsync("Hello", "de", null, default)).Text);
        Assert.True(engine.Ready);
    }

    [Fact]
    public async Task FailsWithAnIOExceptionWhenTheRuntimeExitsAtStart()
    {
        using var session = new LlamaSession(Stub, _ => { });
        // The stub exits with code 1 when the model file does not exist, so the health loop sees
        // HasExited and throws. The endpoint is never set.
        await Assert.ThrowsAsync<IOException>(() => session.StartAsync(Path.Combine(folder, "missing.gguf"), default));
        Assert.False(session.IsReady);
    }
}
