// Stand-in for llama.cpp's llama-server: no language model. It serves /health and
// /v1/chat/completions on loopback and computes each reply from the request, telling Phrasey's
// requests apart by the opening words of their system prompt.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

string Option(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault() ?? "";
// The -c context size is never read here, whereas llama-server sizes its context from it.
var model = Option("-m");
if (!File.Exists(model)) { Console.Error.WriteLine($"error: failed to load model '{model}'"); return 1; }
using var listener = new HttpListener();
listener.Prefixes.Add($"http://{(Option("--host") is "" ? "127.0.0.1" : Option("--host"))}:{Option("--port")}/");
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath;
    object reply;
    // This route answers ok as soon as the listener runs, whereas llama-server answers 503 until
    // its model has loaded.
    if (path == "/health") reply = new { status = "ok" };
    else if (path == "/v1/chat/completions" && context.Request.HttpMethod == "POST")
    {
        using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
        var messages = request.RootElement.GetProperty("messages").EnumerateArray().ToArray();
        // max_tokens and temperature are ignored and the reply comes from fixed rules.
        // llama-server instead generates with the model, stopping at max_tokens and sampling at
        // the given temperature.
        var content = Answer(messages[0].GetProperty("content").GetString()!, messages[^1].GetProperty("content").GetString()!);
        reply = new { choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } } };
    }
    else { context.Response.StatusCode = 404; reply = new { error = "not found" }; }
    var body = JsonSerializer.SerializeToUtf8Bytes(reply);
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

static string Answer(string system, string user)
{
    string Field(string name) => JsonDocument.Parse(user).RootElement.GetProperty(name).GetString() ?? "";
    // The translation and the localized explanation both name their target language after "into".
    if (system.StartsWith("Translate")) return $"[{Regex.Match(system, @"into (?:natural|clear, simple) (\w+)").Groups[1].Value}] {user.Trim()}";
    if (system.StartsWith("Give a short English synonym")) return $"the word in \"{Field("context").Replace(Field("selected_text"), "…")}\"";
    if (system.StartsWith("Explain the meaning")) return $"\"{Field("selected_text")}\" is " + (Field("context") is "" ? "an expression with its common senses." : $"used as in \"{Field("context")}\".");
    if (system.StartsWith("Correct the grammar")) return Correct(user);
    if (system.StartsWith("Explain the grammatical corrections"))
    {
        string original = Field("original"), corrected = Field("corrected");
        var changes = new List<string>();
        if (original.Count(char.IsWhiteSpace) != corrected.Count(char.IsWhiteSpace)) changes.Add("spacing");
        if (original.Count(char.IsUpper) != corrected.Count(char.IsUpper)) changes.Add("capital letters");
        if (original.TrimEnd().LastOrDefault() != corrected.LastOrDefault()) changes.Add("the final stop");
        if (changes.Count == 0) changes.Add("wording");
        return $"Corrected {string.Join(" and ", changes)}: \"{corrected}\".";
    }
    if (system.StartsWith("Classify")) return Regex.IsMatch(Field("selected_text"), @"\b(passive|infinitive|gerund|participle|tense|conditional)\b", RegexOptions.IgnoreCase) ? $"GRAMMAR: {Field("selected_text")}" : "EXPRESSION";
    if (system.StartsWith("You write usage examples"))
    {
        var text = Field("selected_text");
        return $"1. I said \"{text}\" yesterday.\n2. She wrote \"{text}\" in her note.\n3. We heard \"{text}\" again today.";
    }
    return "";
}

// Collapses spacing, drops spaces before punctuation, capitalizes each sentence and ends the text
// with a stop; letters change case and nothing else, so every number stays.
static string Correct(string text)
{
    var result = Regex.Replace(Regex.Replace(text.Trim(), @"\s+", " "), @" ([.,!?;:])", "$1");
    result = Regex.Replace(result, @"(^|[.!?] )(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
    return result.Length > 0 && !".!?".Contains(result[^1]) ? result + "." : result;
}
