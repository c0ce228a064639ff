/*
 * Plain data holders for the lookup values, people, loans and licence records that collection
 * items and services pass around. Only MetaData has logic, in a constructor that files a tag under
 * an item. The data layer fills these objects; for example, DalSeries builds Media and Publisher
 * from joined columns.
 */
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;

namespace myCollections.Data.SqlLite
{
    /// <summary>
    /// DalSeries fills only Id and Name; Path and MediaTypeId stay null there.
    /// </summary>
    public class Media
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string MediaTypeId { get; set; }
    }

    /// <summary>A publisher, editor or studio; the table depends on the item type.</summary>
    public class Publisher
    {
        /// <summary>
        /// Saved as Series.Studio_Id for series and as Editor_Id for Nds items.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsNew { get; set; }
    }

    public class Language
    {
        public string Id { get; set; }
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string DisplayName { get; set; }
        public byte[] Image { get; set; }
    }

    public class FileFormat
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public byte[] Image { get; set; }
    }

    public class AspectRatio
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public byte[] Image { get; set; }
    }

    public class AudioType
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public byte[] Image { get; set; }
    }

    /// <summary>
    /// Pairs a language with an audio type for one audio track of an item.
    /// </summary>
    public class Audio
    {
        public Language Language { get; set; }
        public AudioType AudioType { get; set; }
    }

    public class Genre
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string RealName { get; set; }
    }

    public class Links
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class ResourcesType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Ressource
    {
        public string Id { get; set; }
        public string ItemId { get; set; }
        public ResourcesType ResourcesType { get; set; }
        public byte[] Value { get; set; }
        public string Link { get; set; }
        public bool IsDefault { get; set; }
        public bool IsOld { get; set; }
    }

    public class MetaData
    {
        /// <summary>
        /// Leaves every property null, for code that fills them one at a time.
        /// </summary>
        public MetaData()
        {
        }

        /// <summary>A tag named <paramref name="name"/>, filed under the item's type.</summary>
        public MetaData(string name, IMyCollectionsData entity)
        {
            // With a null entity, Category and ItemId stay null. Otherwise Category is the enum
            // name of the item's ObjectType, for example "Series" for a SeriesSeason, and ItemId
            // is the item's Id. Id is never set here.
            Name = name;
            Category = entity?.ObjectType.ToString();
            ItemId = entity?.Id;
        }

        public string Id { get; set; }
        public string ItemId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
    }

    public class Platform
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Job
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Track
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

    public class Artist
    {
        public string Id { get; set; }
        public string FulleName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Aka { get; set; }
        public string Bio { get; set; }
        public DateTime? BirthDay { get; set; }
        public DateTime? Death { get; set; }
        public string Breast { get; set; }
        public string Ethnicity { get; set; }
        public string PlaceBirth { get; set; }
        public string WebSite { get; set; }
        public string YearsActive { get; set; }
        public byte[] Picture { get; set; }
        public bool DontUseDefaultPicture { get; set; }
        public bool IsOld { get; set; }
        public Job Job { get; set; }
        /// <summary>Null while not loaded: a save then keeps the stored credits.</summary>
        public IList<ArtistCredits> ArtistCredits { get; set; }
    }

    /// <summary>One work an artist is credited on.</summary>
    public class ArtistCredits
    {
        public string Id { get; set; }
        /// <summary>
        /// ArtistCreditComparer treats two credits as one whenever their Titles match in any case,
        /// whatever their Id, link, notes or date.
        /// </summary>
        public string Title { get; set; }
        public string BuyLink { get; set; }
        public string Notes { get; set; }
        public DateTime? ReleaseDate { get; set; }
    }

    public class Friend
    {
        public string Id { get; set; }
        public string Alias { get; set; }
        public int NbrCurrentLoan { get; set; }
    }

    public class Loan
    {
        public string Id { get; set; }
        public string ItemId { get; set; }
        public string ItemTypeId { get; set; }
        public Friend Friend { get; set; }
        public bool IsBack { get; set; }
        public DateTime? BackDate { get; set; }
    }

    /// <summary>The licence state sent to and returned by the licence service.</summary>
    public class ProVersion
    {
        public string Email { get; set; }
        public string Key { get; set; }
        public string Ip { get; set; }
        public string Version { get; set; }
        public bool Find { get; set; }
        /// <summary>
        /// Not nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public ProVersionStatus Status { get; set; }
    }

    public class AzurEvent
    {
        public string EventId { get; set; }
        public DateTimeOffset OccurredAtUtc { get; set; }
        public string AppName { get; set; }
        public string Version { get; set; }
        public string Ip { get; set; }
        public string Usage { get; set; }
    }

    public class AzurException
    {
        public string EventId { get; set; }
        public DateTimeOffset OccurredAtUtc { get; set; }
        /// <summary>
        /// Json.NET skips this property, so the exception object itself is never written; only the
        /// string fields are.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Exception Ex { get; set; }
        public string Param { get; set; }
        public string Ip { get; set; }
        public string AppName { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public string Stacktrace { get; set; }
        public string ExceptionType { get; set; }
        public string Source { get; set; }
        public string TargetSiteName { get; set; }
        public string InnerException { get; set; }
    }
}
