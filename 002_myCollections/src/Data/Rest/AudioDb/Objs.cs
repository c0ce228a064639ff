/*
 * Plain data holders for album and artist records from an audio database, plus a response wrapper
 * whose Album list carries the albums. None of the types has logic; each is a set of
 * auto-properties. The only link between them is AudioDbGetAlbumResponse holding AudioDbAlbum
 * items, while AudioDbArtist stands alone. Property names follow the incoming field names, with
 * str, int and id prefixes, rather than the C# types of the values. No property carries a
 * serialization attribute, so a serializer that fills them can match only by property name.
 */
using System.Collections.Generic;

namespace myCollections.Data.Rest.AudioDb
{
    /// <summary>
    /// Album record. Most fields are strings, including the identifiers, so an id that looks
    /// numeric keeps any leading zeros or non-numeric text exactly as assigned.
    /// </summary>
    class AudioDbAlbum
    {
        public string IdAlbum { get; set; }
        public string IdArtist { get; set; }
        public string IdLabel { get; set; }
        public string StrAlbum { get; set; }
        public string StrArtist { get; set; }
        public string StrLabel { get; set; }
        /// <summary>
        /// IntYearReleased and IntSales are plain ints. When unset they read as 0, so an unknown
        /// value and a real zero look the same to callers.
        /// </summary>
        public int IntYearReleased { get; set; }
        public string StrStyle { get; set; }
        public string StrGenre { get; set; }
        public string StrReleaseFormat { get; set; }
        public int IntSales { get; set; }
        public string StrAlbumThumb { get; set; }
        public string StrAlbumThumbBack { get; set; }
        public string StrAlbumCDart { get; set; }
        public string StrAlbumSpine { get; set; }
        /// <summary>
        /// There is one description field per language suffix, plus an unsuffixed StrDescription.
        /// Each field is independent and stays null when not set.
        /// </summary>
        public string StrDescription { get; set; }
        public string StrDescriptionEn { get; set; }
        public string StrDescriptionDe { get; set; }
        public string StrDescriptionFr { get; set; }
        public string StrDescriptionCn { get; set; }
        public string StrDescriptionIt { get; set; }
        public string StrDescriptionJp { get; set; }
        public string StrDescriptionRu { get; set; }
        public string StrDescriptionEs { get; set; }
        public string StrDescriptionPt { get; set; }
        public string StrDescriptionSe { get; set; }
        public string StrDescriptionNl { get; set; }
        public string StrDescriptionHu { get; set; }
        public string StrDescriptionNo { get; set; }
        public string StrDescriptionIl { get; set; }
        public string StrDescriptionPl { get; set; }
        /// <summary>
        /// Nullable, unlike the year and sales counts, so a missing loved count stays null instead
        /// of reading as 0.
        /// </summary>
        public int? IntLoved { get; set; }
        /// <summary>
        /// Score and vote count are strings despite the Int prefix, so any numeric use needs the
        /// caller to parse them.
        /// </summary>
        public string IntScore { get; set; }
        public string IntScoreVotes { get; set; }
        public string StrReview { get; set; }
        public string StrMood { get; set; }
        public string StrTheme { get; set; }
        public string StrSpeed { get; set; }
        public string StrLocation { get; set; }
        public string StrMusicBrainzId { get; set; }
        public string StrMusicBrainzArtistId { get; set; }
        public string StrItunesId { get; set; }
        public string StrAmazonId { get; set; }
        public string StrLocked { get; set; }
        public string StrAlbumStripped { get; set; }
        public string StrArtistStripped { get; set; }
        public string StrAllMusicID { get; set; }
        /// <summary>
        /// These ID fields are typed as object, so they accept any value type. Consumers must check
        /// the runtime type before using one as text.
        /// </summary>
        public object StrBBCReviewID { get; set; }
        public object StrRateYourMusicID { get; set; }
        public string StrDiscogsID { get; set; }
        public string StrWikidataID { get; set; }
        public string StrWikipediaID { get; set; }
        public object StrGeniusID { get; set; }
        public object StrLyricWikiID { get; set; }
        public object StrMusicMozID { get; set; }
        public object StrItunesID { get; set; }
        public object StrAmazonID { get; set; }
        public string StrAlbumThumbHQ { get; set; }
        public string StrAlbum3DCase { get; set; }
        public string StrAlbum3DFlat { get; set; }
        public string StrAlbum3DFace { get; set; }
        public string strAlbum3DThumb { get; set; }
        public string strAlbumBack { get; set; }
    }

    /// <summary>
    /// Artist record. The formed, born and died years and the member count are nullable ints, so an
    /// absent value stays null instead of becoming 0.
    /// </summary>
    class AudioDbArtist
    {
        public string IdArtist { get; set; }
        public string StrArtistAlternate { get; set; }
        public string StrArtist { get; set; }
        public string StrLabel { get; set; }
        public string IdLabel { get; set; }
        public int? IntFormedYear { get; set; }
        public int? IntBornYear { get; set; }
        public int? IntDiedYear { get; set; }
        public string StrDisbanded { get; set; }
        public string StrStyle { get; set; }
        public string StrGenre { get; set; }
        public string StrMood { get; set; }
        public string StrWebsite { get; set; }
        public string StrFacebook { get; set; }
        public string StrTwitter { get; set; }
        /// <summary>
        /// There is one biography field per language suffix. Unlike the album, the artist has no
        /// unsuffixed fallback field.
        /// </summary>
        public string StrBiographyEn { get; set; }
        public string StrBiographyDe { get; set; }
        public string StrBiographyFr { get; set; }
        public string StrBiographyCn { get; set; }
        public string StrBiographyIt { get; set; }
        public string StrBiographyJp { get; set; }
        public string StrBiographyRu { get; set; }
        public string StrBiographyEs { get; set; }
        public string StrBiographyPt { get; set; }
        public string StrBiographySe { get; set; }
        public string StrBiographyNl { get; set; }
        public string StrBiographyHu { get; set; }
        public string StrBiographyNo { get; set; }
        public string StrBiographyIl { get; set; }
        public string StrBiographyPl { get; set; }
        public int? IntMembers { get; set; }
        public string StrGender { get; set; }
        public string StrCountry { get; set; }
        public string StrCountryCode { get; set; }
        public string StrArtistThumb { get; set; }
        public string StrArtistLogo { get; set; }
        public string StrArtistFanart { get; set; }
        public string StrArtistFanart2 { get; set; }
        public string StrArtistFanart3 { get; set; }
        public string StrArtistFanart4 { get; set; }
        public string StrArtistBanner { get; set; }
        public string StrMusicBrainzId { get; set; }
        public string StrLastFmChart { get; set; }
        public string StrLocked { get; set; }
        public string StrArtistStripped { get; set; }
        /// <summary>
        /// Object-typed like the album's optional IDs, so the runtime type of these values is not
        /// fixed here.
        /// </summary>
        public object StrArtistClearart { get; set; }
        public object StrArtistWideThumb { get; set; }
        public object intCharted { get; set; }
        public string strArtistCutout { get; set; }
        public string strISNIcode { get; set; }
    }

    class AudioDbGetAlbumResponse
    {
        /// <summary>
        /// List of albums in the response. It is null when not assigned, so callers need a null
        /// check before iterating.
        /// </summary>
        public List<AudioDbAlbum> Album { get; set; }
    }
}
