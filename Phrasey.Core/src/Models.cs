/*
 * Keeps a phrase vocabulary in a versioned JSON file and checks corrected text before it is used.
 * VocabularyStore loads and validates the file when constructed, holds the entries newest-first,
 * and writes every change through AtomicFile. Entries with the same Key are merged rather than
 * duplicated. Correction.Validate turns raw corrected output into plain text or throws
 * InvalidDataException.
 */
namespace Phrasey.Core;

public sealed record Translation(string Text, string SourceLanguage);
public sealed record UsageExample(string Sentence, string Translation);
public sealed record Correction(string Original, string Corrected, string Explanation)
{
    /// <summary>
    /// Corrected is compared untrimmed, which matches the already-trimmed text that Validate
    /// returns.
    /// </summary>
    public bool HasChanges => Original.Trim() != Corrected;
    public static string Validate(string original, string output)
    {
        var corrected = output.Trim();
        // A JSON object wrapper is unwrapped only when the original did not itself start with a
        // brace.
        if (corrected.StartsWith('{') && !original.TrimStart().StartsWith('{'))
        {
            try
            {
                var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(corrected);
                // A null result gives a null Count, which is not 1, so it throws like any other
                // shape except exactly one "text" key.
                if (values?.Count != 1 || !values.TryGetValue("text", out var text)) throw new InvalidDataException();
                corrected = text.Trim();
            }
            catch { throw new InvalidDataException("Не удалось безопасно подготовить исправление. Попробуй проверить фрагмент покороче."); }
        }
        // Digit runs joined by . , : / or - form one token, so "10:30" and "3,5" each stay whole.
        static string[] Numbers(string text) => [.. System.Text.RegularExpressions.Regex.Matches(text, @"\p{N}+(?:[.,:/-]\p{N}+)*").Select(m => m.Value)];
        // Numbers must match in value and order: changing "10:30" to "10.30" gives different
        // tokens and is rejected.
        if (string.IsNullOrWhiteSpace(corrected) || corrected.StartsWith("```") || corrected.StartsWith('[') || !Numbers(original).SequenceEqual(Numbers(corrected))) throw new InvalidDataException("Не удалось безопасно подготовить исправление. Попробуй проверить фрагмент покороче.");
        return corrected;
    }
}
public sealed record VocabularyEntry(Guid Id, string Source, string Translation, string SourceLanguage, string TargetLanguage, string? Context, string? Meaning, UsageExample[] Examples, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt)
{
    public static VocabularyEntry Create(string source, string translation, string sourceLanguage, string targetLanguage, string? context = null, string? meaning = null, UsageExample[]? examples = null) => new(Guid.NewGuid(), source, translation, sourceLanguage, targetLanguage, context, meaning, examples ?? [], DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
    /// <summary>
    /// Source and context ignore case and collapse whitespace, and the source language ignores
    /// case, while the target language must match exactly. Serializing them as a JSON array keeps
    /// fields from running together.
    /// </summary>
    public string Key => System.Text.Json.JsonSerializer.Serialize(new[] { Normalize(Source), SourceLanguage.ToLowerInvariant(), TargetLanguage, Normalize(Context ?? "") });
    static string Normalize(string text) => System.Text.RegularExpressions.Regex.Replace(text.Normalize(), @"\s+", " ").Trim().ToUpperInvariant();
    public bool Matches(string query) => new[] { Source, Translation, Context ?? "", Meaning ?? "" }.Any(value => value.Contains(query, StringComparison.CurrentCultureIgnoreCase));
}
public sealed class VocabularyStore
{
    private readonly string path;
    public List<VocabularyEntry> Entries { get; private set; } = [];
    public string? LoadError { get; private set; }
    public VocabularyStore(string path) { this.path = path; Reload(); }
    public void Reload()
    {
        // On any read or validation failure the previous Entries are kept, the file is left as is,
        // and LoadError blocks Save and Remove until a Reload succeeds.
        try
        {
            if (!File.Exists(path)) { Entries = []; LoadError = null; return; }
            var data = System.Text.Json.JsonSerializer.Deserialize<FileData>(File.ReadAllText(path)) ?? throw new InvalidDataException();
            // Rejects an unknown version, missing required fields, bad examples, repeated ids, or
            // two entries sharing a Key.
            if (data.Version != 1 || data.Entries.Any(x => x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Source) || string.IsNullOrWhiteSpace(x.Translation) || string.IsNullOrWhiteSpace(x.SourceLanguage) || string.IsNullOrWhiteSpace(x.TargetLanguage) || x.Examples == null || x.Examples.Any(e => e == null || string.IsNullOrWhiteSpace(e.Sentence) || string.IsNullOrWhiteSpace(e.Translation))) || data.Entries.Select(x => x.Id).Distinct().Count() != data.Entries.Length || data.Entries.Select(x => x.Key).Distinct().Count() != data.Entries.Length) throw new InvalidDataException();
            Entries = [.. data.Entries.OrderByDescending(x => x.UpdatedAt)]; LoadError = null;
        }
        catch { LoadError = "Не удалось прочитать словарь. Исходный файл сохранён; новые записи пока не добавляются."; }
    }
    public VocabularyEntry Save(VocabularyEntry value)
    {
        if (LoadError != null) throw new InvalidDataException(LoadError);
        if (string.IsNullOrWhiteSpace(value.Source) || string.IsNullOrWhiteSpace(value.Translation)) throw new InvalidDataException("Нельзя сохранить пустую фразу.");
        var existing = Entries.FirstOrDefault(x => x.Key == value.Key);
        // Re-saving a known Key keeps its Id and CreatedAt, and keeps the old meaning and examples
        // unless new ones are given.
        var saved = existing == null ? value : value with { Id = existing.Id, CreatedAt = existing.CreatedAt, UpdatedAt = DateTimeOffset.UtcNow, Meaning = value.Meaning ?? existing.Meaning, Examples = value.Examples.Length > 0 ? value.Examples : existing.Examples };
        var next = Entries.Where(x => x.Id != saved.Id).Prepend(saved).ToList();
        // The file is written before Entries changes, so a failed write leaves memory matching
        // disk.
        Persist(next); Entries = next; return saved;
    }
    public void Remove(Guid id)
    {
        if (LoadError != null) throw new InvalidDataException(LoadError);
        // An unknown id still rewrites the file with the same entries.
        var next = Entries.Where(x => x.Id != id).ToList(); Persist(next); Entries = next;
    }
    private void Persist(List<VocabularyEntry> next) => AtomicFile.Write(path, System.Text.Json.JsonSerializer.Serialize(new FileData(1, [.. next])));
    private sealed record FileData(int Version, VocabularyEntry[] Entries);
}
public static class AtomicFile
{
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target under a unique name. The finally block deletes it
        // only if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, text); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
