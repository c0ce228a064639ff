/*
 * Plain property classes that Newtonsoft.Json fills from AlloCine responses, one per JSON object
 * shape, linked through nested properties and lists. AlloCineSubject holds either a movie or a TV
 * series, and AlloCineSerie carries the series record with its statistics, poster, seasons, cast,
 * reviews and broadcasts. Several small classes map the JSON key "$" to Value beside a Code. The
 * classes have no behaviour: absent JSON fields leave reference properties null and numeric or
 * boolean ones at their defaults.
 */
using System.Collections.Generic;

namespace myCollections.Data.Rest.AlloCine
{
    /// <summary>
    /// List and nested-object properties stay null, not empty, when the response omits them. Code
    /// reading Season, CastMember, Link or Statistics must check for null first.
    /// </summary>
    internal class AlloCineSerie
    {
        public string Title { get; set; }
        public int Code { get; set; }
        public string OriginalTitle { get; set; }
        public AlloCineCastingShort CastingShort { get; set; }
        public string YearStart { get; set; }
        public string YearEnd { get; set; }
        public int SeasonCount { get; set; }
        public AlloCineStatistics Statistics { get; set; }
        public AlloCinePoster Poster { get; set; }
        public List<AlloCineLink> Link { get; set; }
        public AlloCineSeriesType SeriesType { get; set; }
        public AlloCineOriginalBroadCast OriginalBroadcast { get; set; }
        public AlloCineOriginalChannel OriginalChannel { get; set; }
        public int FormatTime { get; set; }
        public AlloCineProductionStatus ProductionStatus { get; set; }
        public List<AlloCineSeason> Season { get; set; }
        public int EpisodeCount { get; set; }
        public int LastSeasonNumber { get; set; }
        public bool HasVOD { get; set; }
        public bool HasDVD { get; set; }
        public bool HasSvod { get; set; }
        public bool HasShowTime { get; set; }
        public bool HasBluRay { get; set; }
        public bool HasPreview { get; set; }
        public bool HasReplay { get; set; }
        public string Keywords { get; set; }
        public List<AlloCineNationality> Nationality { get; set; }
        public List<AlloCineMovieType> Genre { get; set; }
        public string Synopsis { get; set; }
        public string SynopsisShort { get; set; }
        public List<AlloCineCastMember> CastMember { get; set; }
        public AlloCineTrailer Trailer { get; set; }
        public AlloCineTopBanner TopBanner { get; set; }
        public string TrailerEmbed { get; set; }
        public List<AlloCineMedia> Media { get; set; }
        public List<AlloCineNews> News { get; set; }
        public List<AlloCineTrivia> Trivia { get; set; }
        public List<AlloCineFeature> Feature { get; set; }
        public List<AlloCineTag> Tag { get; set; }
        /// <summary>
        /// Positive, negative and press review lists all deserialize into the same positive-review
        /// class, so all four share one field layout.
        /// </summary>
        public List<AlloCineHelpfulPositiveReview> HelpfulPositiveReview { get; set; }
        public List<AlloCineHelpfulPositiveReview> HelpfulNegativeReview { get; set; }
        public List<AlloCineHelpfulPositiveReview> BestPressReview { get; set; }
        public List<AlloCineHelpfulPositiveReview> WorstPressReview { get; set; }
        public List<AlloCineOriginalEpisodeBroadcast> OriginalEpisodeBroadcast { get; set; }
        public bool HasBroadCast { get; set; }
        public List<AlloCineBroadCast> BroadCast { get; set; }
        public List<AlloCineFestivalAward> FestivalAward { get; set; }
    }

    /// <summary>
    /// Value carries [JsonProperty("$")] because "$" cannot be a C# identifier. The attribute binds
    /// that literal JSON key, and Code takes the number beside it.
    /// </summary>
    internal class AlloCineSeriesType
    {
        [Newtonsoft.Json.JsonProperty("$")]
        public string Value { get; set; }
        public int Code { get; set; }
    }

    internal class AlloCineSoundFormat
    {
        [Newtonsoft.Json.JsonProperty("$")]
        public string Value { get; set; }
        public int Code { get; set; }
    }

    /// <summary>
    /// Movie, series and person counters sit side by side in one shape. Any counter absent from a
    /// response stays zero, which looks the same as a real zero count.
    /// </summary>
    internal class AlloCineStatistics
    {
        public double PressRating { get; set; }
        public double UserRating { get; set; }
        public int CommentCount { get; set; }
        public int PressReviewCount { get; set; }
        public int UserReviewCount { get; set; }
        public int UserRatingCount { get; set; }
        public int EditorialRatingCount { get; set; }
        public double EditorialRating { get; set; }
        public int PhotoCount { get; set; }
        public int VideoCount { get; set; }
        public int TriviaCount { get; set; }
        public int NewsCount { get; set; }
        public int RankTopMovie { get; set; }
        public int VariationTopMovie { get; set; }
        public int AwardCount { get; set; }
        public int NominationCount { get; set; }
        public List<AlloCineRating> Rating { get; set; }
        public int FanCount { get; set; }
        public int WantToSeeCount { get; set; }
        public int ReleaseWeekPosition { get; set; }
        public int TheaterCountOnRelease { get; set; }
        public int AdmissionCount { get; set; }
        public int ViewCount { get; set; }
        public int TheaterCount { get; set; }
        /// <summary>
        /// These three viewer totals are long rather than int, so audience counts beyond int range
        /// still deserialize.
        /// </summary>
        public long AverageViewerCount { get; set; }
        public long MaxViewerCount { get; set; }
        public long TotalViewerCount { get; set; }
        public int RankTopSeries { get; set; }
        public int VariationTopSeries { get; set; }
        public int MovieCount { get; set; }
        public int MovieActorCount { get; set; }
        public int MovieProducerCount { get; set; }
        public int MovieDirectorCount { get; set; }
        public int SeriesActorCount { get; set; }
        public int SeriesCount { get; set; }
        public int SeriesDirectorCount { get; set; }
        public int SeriesProducerCount { get; set; }
        public int RankTopStar { get; set; }
        public int VariationTopStar { get; set; }
        public int CareerDuration { get; set; }
    }

    /// <summary>
    /// Whichever of the two keys the JSON lacks stays null, so readers must test both properties to
    /// know the subject's kind.
    /// </summary>
    internal class AlloCineSubject
    {
        public AlloCineMovie Movie { get; set; }
        public AlloCineSerie TvSeries { get; set; }
    }

    /// <summary>
    /// Besides the "$" text and numeric Code, a tag carries its own Type string.
    /// </summary>
    internal class AlloCineTag
    {
        [Newtonsoft.Json.JsonProperty("$")]
        public string Value { get; set; }
        public int Code { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Path and Href are kept as separate strings, and nothing here combines them into one
    /// location.
    /// </summary>
    internal class AlloCineThumbmail
    {
        public string Path { get; set; }
        public string Href { get; set; }
    }

    internal class AlloCineTopBanner
    {
        public string Href { get; set; }
    }

    internal class AlloCineTrailer
    {
        public string Name { get; set; }
        public int Code { get; set; }
        public string Href { get; set; }
    }

    internal class AlloCineTrivia
    {
        public string Title { get; set; }
        public int Code { get; set; }
        /// <summary>
        /// The publication details arrive as a nested object, so Publication is null when the
        /// trivia entry has none.
        /// </summary>
        public AlloCinePublication Publication { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// Code is a double here, unlike the int Code of the other "$" classes, so a fractional number
    /// in the JSON is accepted.
    /// </summary>
    internal class AlloCineType
    {
        [Newtonsoft.Json.JsonProperty("$")]
        public string Value { get; set; }
        public double Code { get; set; }
    }

    internal class AlloCineVersion
    {
        [Newtonsoft.Json.JsonProperty("$")]
        public string Value { get; set; }
        public int Code { get; set; }
        public string Original { get; set; }
    }

    /// <summary>
    /// Code is a string here, while every other Code in these classes is numeric. A JSON number or
    /// text value therefore binds, but comparisons must be done as text.
    /// </summary>
    internal class AlloCineWriter
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Avatar { get; set; }
    }
}
