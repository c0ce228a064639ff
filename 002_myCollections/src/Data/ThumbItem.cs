/*
 * Holds one grid row's display values as change-notifying properties. The long positional
 * constructor seeds most fields directly, and every later assignment goes through Set, which
 * raises PropertyChanged with the caller's property name. SetCover updates the cover fields
 * together. ThumbItems is the observable list the grid's view is built on, so adding or removing
 * rows updates the grid.
 */
using myCollections.Utils.Enums;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace myCollections.Data
{
    /// <summary>
    /// One row of the collection grid. The Dals build it from a thumb query by column index; the
    /// grid changes it in place after an edit and the cover loader fills the cover later, so every
    /// change is notified.
    /// </summary>
    public class ThumbItem : INotifyPropertyChanged
    {
        private string _name;
        /// <summary>
        /// Nullable although the constructor's added is not: the main window passes default there
        /// and then sets Added in an object initializer.
        /// </summary>
        private DateTime? _added;
        private int? _runtime;
        private string _originalTitle;
        private bool _deleted;
        private double? _myRating;
        private double? _publicRating;
        /// <summary>
        /// _realPublicRating, _releaseDate and the cover fields are not constructor arguments, so
        /// they start at null or false until their property is assigned.
        /// </summary>
        private double? _realPublicRating;
        private string _description;
        private bool _toBeDeleted;
        private string _media;
        private bool _toBuy;
        private bool _isComplete;
        private bool _seen;
        private string _type;
        private string _artist;
        private bool _toWatch;
        private int? _numId;
        private DateTime? _releaseDate;
        private byte[] _cover;
        private bool _hasCover;
        private bool _isCoverLoaded;

        /// <summary>
        /// The argument order is the one every Dal's ToThumb passes. path, serieTitle, serieNumber,
        /// metaData, publisher, barCode and the three unnamed strings are passed by the Dals but
        /// shown nowhere, so they are not kept.
        /// </summary>
        public ThumbItem(string name, string id, DateTime added, int? runtime, string originalTitle, bool deleted,
            EntityType eType, double? myRating, double? publicRating, string description, bool toBeDeleted, string media,
            bool toBuy, bool isComplete, bool seen, string type, string unused17, string artist, bool toWatch, string path,
            int? numId, string unused22, string serieTitle, int? serieNumber, string metaData, string unused26,
            string publisher, string barCode)
        {
            // Fields are written directly rather than through the properties, so construction
            // raises no PropertyChanged.
            _name = name;
            // Id and EType have no setter, so they identify the row for its whole life; the main
            // window maps rows back to their entities by Id.
            Id = id;
            _added = added;
            _runtime = runtime;
            _originalTitle = originalTitle;
            _deleted = deleted;
            EType = eType;
            _myRating = myRating;
            _publicRating = publicRating;
            _description = description;
            _toBeDeleted = toBeDeleted;
            _media = media;
            _toBuy = toBuy;
            _isComplete = isComplete;
            _seen = seen;
            _type = type;
            _artist = artist;
            _toWatch = toWatch;
            _numId = numId;
        }

        /// <summary>
        /// Raised from Set on each property assignment; it is null until a binding subscribes,
        /// hence the null-conditional invoke.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; }
        public EntityType EType { get; }
        public string Name { get => _name; set => Set(ref _name, value); }
        public DateTime? Added { get => _added; set => Set(ref _added, value); }
        /// <summary>Runtime in seconds.</summary>
        public int? Runtime { get => _runtime; set => Set(ref _runtime, value); }
        public string OriginalTitle { get => _originalTitle; set => Set(ref _originalTitle, value); }
        public bool Deleted { get => _deleted; set => Set(ref _deleted, value); }
        public double? MyRating { get => _myRating; set => Set(ref _myRating, value); }
        public double? PublicRating { get => _publicRating; set => Set(ref _publicRating, value); }
        public double? RealPublicRating { get => _realPublicRating; set => Set(ref _realPublicRating, value); }
        public string Description { get => _description; set => Set(ref _description, value); }
        public bool ToBeDeleted { get => _toBeDeleted; set => Set(ref _toBeDeleted, value); }
        public string Media { get => _media; set => Set(ref _media, value); }
        public bool ToBuy { get => _toBuy; set => Set(ref _toBuy, value); }
        public bool IsComplete { get => _isComplete; set => Set(ref _isComplete, value); }
        public bool Seen { get => _seen; set => Set(ref _seen, value); }
        public string Type { get => _type; set => Set(ref _type, value); }
        public string Artist { get => _artist; set => Set(ref _artist, value); }
        public bool ToWatch { get => _toWatch; set => Set(ref _toWatch, value); }
        public int? NumId { get => _numId; set => Set(ref _numId, value); }
        public DateTime? ReleaseDate { get => _releaseDate; set => Set(ref _releaseDate, value); }
        public byte[] Cover { get => _cover; set => Set(ref _cover, value); }
        public bool HasCover { get => _hasCover; set => Set(ref _hasCover, value); }
        /// <summary>True once a cover from the database, not a generated one, is shown.</summary>
        public bool IsCoverLoaded { get => _isCoverLoaded; private set => Set(ref _isCoverLoaded, value); }
        /// <summary>
        /// A plain auto-property, so setting it raises no PropertyChanged and bindings do not see
        /// its changes.
        /// </summary>
        public bool CoverLoadAttempted { get; set; }

        /// <summary>
        /// Sets Cover, HasCover and IsCoverLoaded in that order, each raising its own notification.
        /// IsCoverLoaded and CoverLoadAttempted become true whatever isRealCover is, so only
        /// HasCover tells a database cover from a generated one.
        /// </summary>
        public void SetCover(byte[] cover, bool isRealCover)
        {
            Cover = cover;
            HasCover = isRealCover;
            IsCoverLoaded = true;
            CoverLoadAttempted = true;
        }

        /// <summary>
        /// Assigns and notifies on every call, even when the value is unchanged. CallerMemberName
        /// fills propertyName, so the Name setter raises "Name" without passing it.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>The rows of the collection grid.</summary>
    public class ThumbItems : ObservableCollection<ThumbItem>
    {
    }
}
