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
                Language c = await LanguageServices.GetLanguage(sub, true).ConfigureAwait(false);
                var lang = c;
                bool bFind = objEntity.Subtitles.Any(movieSub => movieSub.DisplayName == lang.DisplayName);
                if (!bFind)
                {
                    objEntity.Subtitles.Add(lang);
                }
            }
        }
    }
}
