using System.Collections.Generic;

namespace myCollections.Data.Rest.TheGamesDB
{
    /// <summary>
    /// Games/ByGameName and Games/ByGameID answer: {"data":{"games":[...]}}. Names match the JSON
    /// case-insensitively.
    /// </summary>
    class TheGamesDBSearchResponse
    {
        public TheGamesDBData Data { get; set; }
    }

    class TheGamesDBData
    {
        public List<TheGamesDBGame> Games { get; set; }
    }

    /// <summary>
    /// Overview, Youtube and Genres come only when the fields parameter asks for them.
    /// </summary>
    class TheGamesDBGame
    {
        public string Id { get; set; }
        public string Game_Title { get; set; }
        public string Release_Date { get; set; }
        public int Platform { get; set; }
        public string Overview { get; set; }
        public string Youtube { get; set; }
        public List<int> Genres { get; set; }
    }
}
