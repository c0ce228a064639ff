using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using myCollections.Data.SqlLite;

namespace myCollections.BL.Services;

class SubTitleServices
{
    public static async void Add(IEnumerable<string> subs, IMyCollectionsData objEntity) =>
        await AddAsync(subs, objEntity).ConfigureAwait(false);

    public static async Task AddAsync(IEnumerable<string> subs, IMyCollectionsData objEntity)
    {
        objEntity.Subtitles ??= new List<Language>();

        foreach (var item in subs)
        {
            string sub = item.Trim();
            if (!string.IsNullOrWhiteSpace(sub))
            {
                var lang = await LanguageServices.GetLanguage(sub, true).ConfigureAwait(false);
                bool found = objEntity.Subtitles.Any(movieSub => movieSub.DisplayName == lang.DisplayName);
                if (!found)
                {
                    objEntity.Subtitles.Add(lang);
                }
            }
        }
    }
}
