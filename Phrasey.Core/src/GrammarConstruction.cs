using System.Text.RegularExpressions;

namespace Phrasey.Core;

/// <summary>
/// The grammar constructions that the examples request recognises by name, each with the
/// instruction added to the prompt and the fixed words that every example must show.
/// </summary>
public sealed record GrammarConstruction(string Name, string Instruction, string Form)
{
    static readonly GrammarConstruction[] Known =
    [
        new("passive infinitive", "Every example must use the passive infinitive: to be + past participle.", @"\bto be\b"),
        new("passive -ing form", "Every example must use the passive -ing form: being + past participle, as a gerund after a verb or preposition.", @"\bbeing\b"),
        new("have/get something done", "Every example must use have/get + object + past participle, where someone else does it for the subject.", @"\b(have|has|had|having|get|gets|got|gotten|getting)\b")
    ];
    public static GrammarConstruction? From(string text) => Known.FirstOrDefault(x => x.Name == text.Trim().ToLowerInvariant());
    public bool Accepts(string[] examples) => examples.All(x => Regex.IsMatch(x, Form, RegexOptions.IgnoreCase));
}
