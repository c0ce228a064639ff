using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class AudioServices
{
    /// <summary>
    /// An audio track of that codec and language. Unknown codecs and languages come back new and
    /// are stored with the item (DalMovie.Add, Dal.AddAudio).
    /// </summary>
    public static async Task<Audio> GetAudio(string codec, string language)
    {
        var audioType = await Dal.GetNamedImage("AudioType", codec).ConfigureAwait(false);
        return new Audio
        {
            AudioType = new AudioType { Id = audioType?.Id, Name = audioType?.Name ?? codec, Image = audioType?.Image },
            Language = await LanguageServices.GetLanguage(language).ConfigureAwait(false)
        };
    }
}
