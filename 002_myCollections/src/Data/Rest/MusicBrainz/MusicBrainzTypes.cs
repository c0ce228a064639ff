namespace myCollections.Data.Rest.MusicBrainz;

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

/// <summary>API result of MusicBrainz Area</summary>
public class MusicBrainzArea
{
    /// <summary>Get or Set Area id</summary>
    public string Id { get; set; }

    /// <summary>Get or Set Area Name</summary>
    public string Name { get; set; }

    /// <summary>
    /// The service sends hyphenated member names, so each hyphenated key needs a JsonProperty
    /// mapping; without it Newtonsoft.Json leaves the property null.
    /// </summary>
    [JsonProperty("sort-name")]
    /// <summary>Get or Set Sort name</summary>
    public string SortName { get; set; }

    /// <summary>
    /// Holds the country-level codes as a list, since one area can carry several or none; expect
    /// null when the key is absent.
    /// </summary>
    [JsonProperty("iso-3166-1-codes")]
    /// <summary>Get or Set ISO 3166 1 codes</summary>
    public List<string> Iso31661codes { get; set; }

    /// <summary>Get or Set Disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>
    /// Identifies the area type and travels alongside the readable Type below, so matching should
    /// use this value rather than the display text.
    /// </summary>
    [JsonProperty("type-id")]
    /// <summary>Get or Set type ID</summary>
    public string TypeId { get; set; }

    /// <summary>Get or Set Type</summary>
    public string Type { get; set; }

    /// <summary>
    /// Holds subdivision codes, which are separate from the country codes above; both lists can be
    /// null independently.
    /// </summary>
    [JsonProperty("iso-3166-2-codes")]
    /// <summary>Get or Set ISO 3166 2 codes</summary>
    public List<string> Iso31662codes { get; set; }
}

/// <summary>API result of MusicBrainz Artist</summary>
public class MusicBrainzArtist
{
    /// <summary>The artist ID</summary>
    public string Id { get; set; }

    /// <summary>Get or Set Artist name</summary>
    public string Name { get; set; }

    /// <summary>
    /// The sort form can differ from Name, for example putting a surname first, so ordering should
    /// use this value and display should use Name.
    /// </summary>
    [JsonProperty("sort-name")]
    /// <summary>Get or Set artist sort name</summary>
    public string SortName { get; set; }

    /// <summary>
    /// Pairs with the readable Type below; the two are filled from different keys and either can be
    /// missing.
    /// </summary>
    [JsonProperty("type-id")]
    /// <summary>Get or Set Artist type IDD</summary>
    public string TypeId { get; set; }

    /// <summary>Get or Set artist type</summary>
    public string Type { get; set; }

    /// <summary>Get or Set artist disambiguation</summary>
    public string disambiguation { get; set; }

    /// <summary>Get or Set artist country</summary>
    public string country { get; set; }

}

/// <summary>API result of MusicBrainz ArtistCredit</summary>
public class MusicBrainzArtistCredit
{
    /// <summary>Get or Set artist credit name</summary>
    public string Name { get; set; }

    /// <summary>Get or Set artist info</summary>
    public MusicBrainzArtist Artist { get; set; }

    /// <summary>Get or Set join phrase</summary>
    public string Joinphrase { get; set; }
}

/// <summary>API result of MusicBrainz DataTrack</summary>
public class MusicBrainzDataTrack
{
    /// <summary>Get or Set MusicBrainz id</summary>
    public string Id { get; set; }

    /// <summary>Get or Set length in milliseconds</summary>
    public long? Length { get; set; }

    /// <summary>Get or Set recording information</summary>
    public MusicBrainzRecording Recording { get; set; }

    /// <summary>Get or Set track number</summary>
    public string Number { get; set; }

    /// <summary>Get or Set track title</summary>
    public string Title { get; set; }

    /// <summary>
    /// Credits form an ordered list; joining each Name with its Joinphrase in sequence rebuilds the
    /// displayed artist string.
    /// </summary>
    [JsonProperty("artist-credit")]
    /// <summary>Get or Set artist credit information</summary>
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>Get or Set Position on the medium, starts at 1</summary>
    public int Position { get; set; }
}

/// <summary>API result of MuiscBrainz Disc</summary>
internal class MusicBrainzDisc
{
    /// <summary>
    /// Read from the hyphenated key; this count should match the number of entries in Offsets.
    /// </summary>
    [JsonProperty("offset-count")]
    /// <summary>Get or Set number of tracks</summary>
    public int OffsetCount { get; set; }

    /// <summary>Get or Set number of sectors</summary>
    public long Sectors { get; set; }

    /// <summary>Get or Set disc offsets</summary>
    public List<long> Offsets { get; set; }

    /// <summary>Get or Set MusicBrainz Id</summary>
    public string Id { get; set; }
}

/// <summary>API result of MusicBrainz Label</summary>
public class MusicBrainzLabel
{
    /// <summary>Get or Set api id of the label</summary>
    public string Id { get; set; }

    /// <summary>Get or Set name of the label</summary>
    public string Name { get; set; }

    /// <summary>
    /// Nullable because many labels have no code; a missing value stays null rather than becoming
    /// zero.
    /// </summary>
    [JsonProperty("label-code")]
    /// <summary>Get or Set code of the release by this label (like a ISBN?)</summary>
    public int? LabelCode { get; set; }

    /// <summary>Get or Set Disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>
    /// Matches the readable Type below; compare ids rather than text so that renamed types still
    /// match.
    /// </summary>
    [JsonProperty("type-id")]
    /// <summary>Get or Set Id of the type of the label (unknown/none/production/original produciton/bootleg production/bootleg/imprint/distributor/holding)</summary>
    public string TypeId { get; set; }

    /// <summary>Get or Set the typeof the label (unknown/none/production/original produciton/bootleg production/bootleg/imprint/distributor/holding)</summary>
    public string Type { get; set; }

    /// <summary>
    /// Read from the hyphenated key; use it for ordering labels and Name for display.
    /// </summary>
    [JsonProperty("sort-name")]
    /// <summary>Get or Set SortName of the label</summary>
    public string SortName { get; set; }
}

/// <summary>API result of Musicbrainz LabelInfo</summary>
public class MusicBrainzLabelInfo
{
    /// <summary>Get or Set Label</summary>
    public MusicBrainzLabel Label { get; set; }

    /// <summary>
    /// Typed as object because the service may send a string or null here; callers must check the
    /// runtime type before using it.
    /// </summary>
    [JsonProperty("catalog-number")]
    /// <summary>Get or Set catalogue number of the release</summary>
    public object CatalogNumber { get; set; }
}

/// <summary>API result of MusicBrainz Media</summary>
public class MusicBrainzMedia
{
    /// <summary>Get or Set format of the medium</summary>
    public string Format { get; set; }

    /// <summary>
    /// Stays 0 when the key is absent, which looks the same as an explicit zero.
    /// </summary>
    [JsonProperty("disc-count")]
    /// <summary>Get or Set number of discs in the medium (e.g. 2 for a double CD), 0 if it is unknown</summary>
    public int Disccount { get; set; }

    /// <summary>
    /// Counts only the entries in Tracks; data tracks are listed separately in DataTracks.
    /// </summary>
    [JsonProperty("track-count")]
    /// <summary>Get or Set number of tracks on the medium</summary>
    public int Trackcount { get; set; }

    /// <summary>
    /// Counts the tracks on earlier media; for example, with 12 tracks on disc 1, the second medium
    /// has an offset of 12.
    /// </summary>
    [JsonProperty("track-offset")]
    /// <summary>Get or Set the number of cdtracks before this medium</summary>
    public int TrackOffset { get; set; }

    /// <summary>Get or Set the position of the medium (1 for the first one, 2 for the second...</summary>
    public int Position { get; set; }

    /// <summary>
    /// Pairs with Format above; the id can still be read when the display name has changed.
    /// </summary>
    [JsonProperty("format-id")]
    /// <summary>Get or Set the id of the format</summary>
    public string FormatId { get; set; }

    /// <summary>Get or Set the media title</summary>
    public string Title { get; set; }

    /// <summary>Get or Set the Disc information (for CD with audio/data)</summary>
    public List<object> Discs { get; set; }

    /// <summary>Get or Set list of tracks on the medium</summary>
    public List<MusicBrainzTrack> Tracks { get; set; }

    /// <summary>
    /// Kept separate from Tracks, so a full track count means adding the two lists together.
    /// </summary>
    [JsonProperty("data-tracks")]
    /// <summary>Get or Set the datatracks (for DVD or CD with audio/data)</summary>
    public List<MusicBrainzDataTrack> DataTracks { get; set; }

    /// <summary>Get or Set medium ID</summary>
    public string Id { get; set; }
}

/// <summary>API result of MusicBrainz NameCredit</summary>
public class MusicBrainzNameCredit
{
    /// <summary>
    /// This attribute only affects XML serialization; Newtonsoft.Json ignores it and maps the
    /// property by its name.
    /// </summary>
    [XmlElement(ElementName = "artist")]
    /// <summary>Get or Set list of artist included in the name credit</summary>
    public MusicBrainzArtist[] Artists { get; set; }
}

/// <summary>API result of MusicBrainz ParseResponse</summary>
internal class MusicBrainzParseResponse
{
    /// <summary>Get or Set release date</summary>
    public string Date { get; set; }
    /// <summary>
    /// A release can list several labels, each with its own catalogue number, hence the list.
    /// </summary>
    [JsonProperty("label-info")]
    /// <summary>Get or Set label information</summary>
    public List<MusicBrainzLabelInfo> LabelInfo { get; set; }

    /// <summary>Get or Set title of the release</summary>
    public string Title { get; set; }

    /// <summary>Get or Set Barcode</summary>
    public string Barcode { get; set; }

    /// <summary>
    /// Pairs with the readable Packaging value further down; either can be null.
    /// </summary>
    [JsonProperty("packaging-id")]
    /// <summary>Get or Set packaging id</summary>
    public string PackagingId { get; set; }

    /// <summary>Get or Set release quality (high/normal/low)</summary>
    public string Quality { get; set; }

    /// <summary>
    /// Pairs with the readable Status value below.
    /// </summary>
    [JsonProperty("status-id")]
    /// <summary>Get or Set release status id</summary>
    public string StatusId { get; set; }

    /// <summary>Get or Set release status (official/promotion/bootleg/pseudo-release)</summary>
    public string Status { get; set; }

    /// <summary>Get or Set musicBrainz id</summary>
    public string Id { get; set; }

    /// <summary>
    /// Links this release to its group, where the first release date and the types are kept.
    /// </summary>
    [JsonProperty("release-group")]
    /// <summary>Get or Set Release group information</summary>
    public MusicBrainzReleaseGroup ReleaseGroup { get; set; }

    /// <summary>Get or Set Disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>
    /// Holds the language and script of the title, not of the audio.
    /// </summary>
    [JsonProperty("text-representation")]
    /// <summary>Get or Set text representation</summary>
    public MusicBrainzTextRepresentation TextRepresentation { get; set; }

    /// <summary>
    /// The hyphenated key needs this mapping; without it the cover art stays null.
    /// </summary>
    [JsonProperty("cover-art-archive")]
    /// <summary>Get or Set cover art</summary>
    public MusicBrainzCoverArt CoverArtArchive { get; set; }

    /// <summary>Get or Set packaging (None/Jewel Case/longbox/slim jewel case/cardboard slipcase/cardboard/digipak</summary>
    public string Packaging { get; set; }

    /// <summary>Get or Set country</summary>
    public string Country { get; set; }

    /// <summary>
    /// An ordered list; the join phrases rebuild the credited artist name shown for the release.
    /// </summary>
    [JsonProperty("artist-credit")]
    /// <summary>Get or Set artist information</summary>
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>Get or Set the Amazon Standard Identification Number of the release</summary>
    public string Asin { get; set; }

    /// <summary>
    /// One release can be issued in several areas on different dates, so Date and Country above
    /// reflect only one of them.
    /// </summary>
    [JsonProperty("release-events")]
    /// <summary>Get or Set release event related info</summary>
    public List<MusicBrainzReleaseEvent> ReleaseEvents { get; set; }

    /// <summary>Get or Set medium related information</summary>
    public List<MusicBrainzMedia> Media { get; set; }
}

/// <summary>API result of MusicBrainz Pregap</summary>
internal class MusicBrainzPregap
{
    /// <summary>Get or Set pregap number</summary>
    public string Number { get; set; }

    /// <summary>Get or Set Recording data</summary>
    public MusicBrainzRecording Recording { get; set; }

    /// <summary>Get or Set MusicBrainz ID</summary>
    public string Id { get; set; }

    /// <summary>Get or Set pregap title</summary>
    public string Title { get; set; }

    /// <summary>Get or Set track position</summary>
    public int Position { get; set; }

    /// <summary>Get or Set track length</summary>
    public object Length { get; set; }

    /// <summary>
    /// Read from the hyphenated key, in the same shape as the track credits.
    /// </summary>
    [JsonProperty("artist-credit")]
    /// <summary>Get or Set artist credit information</summary>
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }
}

/// <summary>API result of MusicBrainz Recording</summary>
public class MusicBrainzRecording
{
    /// <summary>Get or Set track length</summary>
    public long? Length { get; set; }

    /// <summary>Get or Set Disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>Get or Set recording related video</summary>
    public bool Video { get; set; }

    /// <summary>
    /// The recording credit can differ from the credit on the track that uses it.
    /// </summary>
    [JsonProperty("artist-credit")]
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>Get or Set recording title</summary>
    public string Title { get; set; }

    /// <summary>Get or Set Id of the recording on MusicBrainz</summary>
    public string Id { get; set; }

    /// <summary>
    /// Kept as a string because partial dates such as a year alone are possible and would fail
    /// DateTime parsing.
    /// </summary>
    [JsonProperty("first-release-date")]
    /// <summary>Get or Set first release date</summary>
    public string FirstReleaseDate { get; set; }
}

/// <summary>API result of MusicBrainz Release</summary>
public class MusicBrainzRelease
{

    /// <summary>Get or Set MusicBrainz Release Id</summary>
    public string Id { get; set; }
    /// <summary>Get or Set score (how good is the match compared to other matches)</summary>
    public int Score { get; set; }

    /// <summary>
    /// Pairs with the readable Status value below.
    /// </summary>
    [JsonProperty("status-id")]
    /// <summary>Get or Set release status Id</summary>
    public string StatusId { get; set; }

    /// <summary>
    /// Pairs with the readable Packaging value below.
    /// </summary>
    [JsonProperty("packaging-id")]
    /// <summary>Get or Set packaging Id</summary>
    public string PackagingId { get; set; }

    /// <summary>Get or Set count how many times the release occurs</summary>
    public int Count { get; set; }

    /// <summary>Get or Set title of the release</summary>
    public string Title { get; set; }

    /// <summary>Get or Set status (official/promotion/bootleg/pseudo-release)</summary>
    public string Status { get; set; }

    /// <summary>Get or Set packaging (None/Jewel Case/longbox/slim jewel case/cardboard slipcase/cardboard/digipak</summary>
    public string Packaging { get; set; }

    /// <summary>
    /// Holds the language and script of the title.
    /// </summary>
    [JsonProperty("text-representation")]
    /// <summary>Get or Set text representation</summary>
    public MusicBrainzTextRepresentation TextRepresentation { get; set; }

    /// <summary>Get or Set artist Credit</summary>
    [JsonProperty("artist-credit")]
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>
    /// Groups the releases of the same work; its first release date can be earlier than Date.
    /// </summary>
    [JsonProperty("release-group")]
    /// <summary>Get or Set release group information</summary>
    public MusicBrainzReleaseGroup ReleaseGroup { get; set; }

    /// <summary>Get or Set release event date</summary>
    public string Date { get; set; }

    /// <summary>Get or Set country</summary>
    public string Country { get; set; }

    /// <summary>
    /// Holds every issuing event, while Date and Country keep only one of them.
    /// </summary>
    [JsonProperty("release-events")]
    /// <summary>Get or Set release event information</summary>
    public List<MusicBrainzReleaseEvent> ReleasEvents { get; set; }

    /// <summary>Get or Set barcode</summary>
    public string Barcode { get; set; }

    /// <summary>
    /// Several labels are possible, each carrying its own catalogue number.
    /// </summary>
    [JsonProperty("label-info")]
    /// <summary>Get or Set label information</summary>
    public List<MusicBrainzLabelInfo> LabelInfo { get; set; }

    /// <summary>
    /// Sums the tracks across all media of the release.
    /// </summary>
    [JsonProperty("track-count")]
    /// <summary>Get or Set total number of tracks</summary>
    public int TrackCount { get; set; }

    /// <summary>Get or Set medium related information</summary>
    public List<MusicBrainzMedia> Media { get; set; }

    /// <summary>Get or Set the ASIN of the release</summary>
    public string Asin { get; set; }

    /// <summary>Get or Set list of tags</summary>
    public List<MusicBrainzTag> Tags { get; set; }

    /// <summary>Get or Set the disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>
    /// Compare this id with the recording's credit to match releases, as the summary above
    /// describes.
    /// </summary>
    [JsonProperty("artist-credit-id")]
    /// <summary>
    /// Get or Set id of the artist-credit object of a release.
    /// This is the same as the artist-credit on a recording given on that object,
    /// and is helpful when building a list of releases to match recordings.
    /// </summary>
    public string ArtistCreditId { get; set; }

}

/// <summary>API result of MusicBrainz ReleaseEvent</summary>
public class MusicBrainzReleaseEvent
{
    /// <summary>Get or Set release date</summary>
    public string Date { get; set; }

    /// <summary>Get or Set area</summary>
    public MusicBrainzArea Area { get; set; }
}

/// <summary>API result ofMusicBrainz ReleaseGroup</summary>
public class MusicBrainzReleaseGroup
{
    /// <summary>Get or Set the release group ID</summary>
    public string Id { get; set; }

    /// <summary>
    /// Read from the hyphenated key, next to the primary and secondary type ids.
    /// </summary>
    [JsonProperty("type-id")]
    /// <summary>Get or Set primary or secondary release type ID</summary>
    public string TypeId { get; set; }

    /// <summary>Get or Set title</summary>
    public string Title { get; set; }

    /// <summary>
    /// Pairs with the readable PrimaryType below.
    /// </summary>
    [JsonProperty("primary-type-id")]
    /// <summary>Get or Set primary type ID</summary>
    public string PrimaryTypeId { get; set; }

    /// <summary>
    /// Holds the readable primary type; it can be null for groups that have no type.
    /// </summary>
    [JsonProperty("primary-type")]
    /// <summary>Get or Set primary type</summary>
    public string PrimaryType { get; set; }

    /// <summary>
    /// Kept as a string because the date may be partial, holding only a year or a year and month.
    /// </summary>
    [JsonProperty("first-release-date")]
    /// <summary>Get or Set first release date</summary>
    public string FirstReleaseDate { get; set; }

    /// <summary>
    /// A group can have zero or more secondary types, so expect an empty list or null.
    /// </summary>
    [JsonProperty("secondary-types")]
    /// <summary>Get or Set secondary types</summary>
    public List<string> SecondaryTypes { get; set; }

    /// <summary>Get or Set Disambiguation</summary>
    public string Disambiguation { get; set; }

    /// <summary>
    /// Holds the group-level credit, which can differ from the credits on individual releases.
    /// </summary>
    [JsonProperty("artist-credit")]
    /// <summary>Get or Set Artist credit</summary>
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>
    /// Typed as object because the element shape is not fixed here; cast carefully.
    /// </summary>
    [JsonProperty("secondary-type-ids")]
    /// <summary>Get or Set list or secondary type Ids</summary>
    public List<object> secondarytypeids { get; set; }
}

/// <summary>API result of MusicBrainz SearchResponse</summary>
public class MusicBrainzSearchResponse
{
    /// <summary>Get or Set date and time the response was generated</summary>
    public DateTime Created { get; set; }

    /// <summary>Get or Set number of releases found</summary>
    public int Count { get; set; }

    /// <summary>Get or Set offset</summary>
    public int Offset { get; set; }

    /// <summary>Get or Set result for release match</summary>
    public List<MusicBrainzRelease> Releases { get; set; }
}

/// <summary>API result of MusicBrainz Tag</summary>
public class MusicBrainzTag
{
    /// <summary>Get or Set how often this tag is used</summary>
    public int Count { get; set; }

    /// <summary>Get or Set the keyword of the tag</summary>
    public string Name { get; set; }
}

/// <summary>API result of MusicBrainz Text representation</summary>
public class MusicBrainzTextRepresentation
{
    /// <summary>Get or Set language</summary>
    public string Language { get; set; }

    /// <summary>Get or Set script used (Latn/cyrl...)</summary>
    public string Script { get; set; }
}

/// <summary>API result of MusicBrainz Track</summary>
public class MusicBrainzTrack
{
    /// <summary>Get or Set length in milliseconds</summary>
    public long? Length { get; set; }

    /// <summary>Get or Set title of the track</summary>
    public string Title { get; set; }

    [JsonProperty("artist-credit")]
    /// <summary>Get or Set Artist Credit</summary>
    public List<MusicBrainzArtistCredit> ArtistCredit { get; set; }

    /// <summary>Get or Set number (1,2,3 or A1,B..)</summary>
    public string Number { get; set; }

    /// <summary>Get or Set Recording</summary>
    public MusicBrainzRecording Recording { get; set; }

    /// <summary>Get or Set track id on MusicBrainz</summary>
    public string Id { get; set; }

    /// <summary>Get or Set position on the medium</summary>
    public int Position { get; set; }
}
