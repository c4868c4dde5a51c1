/*
 * Holds a fixed table of languages, each with a code, a name and an English name, and looks one up
 * by code.
 */
namespace Phrasey.Core;

public sealed record Language(string Code, string Name, string EnglishName)
{
    public static readonly Language[] All =
    [
        new("ru", "Русский", "Russian"), new("en", "Английский", "English"), new("de", "Немецкий", "German"),
        new("fr", "Французский", "French"), new("es", "Испанский", "Spanish"), new("it", "Итальянский", "Italian"),
        new("pt", "Португальский", "Portuguese"), new("zh", "Китайский", "Chinese"), new("ja", "Японский", "Japanese"),
        new("ko", "Корейский", "Korean"), new("tr", "Турецкий", "Turkish"), new("uk", "Украинский", "Ukrainian")
    ];

    /// <summary>
    /// Codes are compared case-sensitively, and a null, unknown or differently cased code falls
    /// back to All[0], the "ru" entry, so this never returns null.
    /// </summary>
    public static Language Find(string? code) => All.FirstOrDefault(x => x.Code == code) ?? All[0];
}
