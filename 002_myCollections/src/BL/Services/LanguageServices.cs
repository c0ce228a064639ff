using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class LanguageServices
{
    /// <summary>
    /// The stored language whose display, short or long name is name, or a new one: stored now
    /// when create is true, otherwise by the item's save. A blank name gives null.
    /// </summary>
    public static async Task<Language> GetLanguage(string name, bool create = false)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        var language = await Dal.GetLanguageByName(name).ConfigureAwait(false) ??
                       new Language { ShortName = name, LongName = name, DisplayName = name };
        if (create)
            Dal.AddLanguage(language);
        return language;
    }
}
