using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace myCollections.Pages
{
    // The editors of each kind (see ItemUpdate): the kind's own fields and tabs only.

    public class AppsUpdate : ItemUpdate
    {
        public AppsUpdate() : base(EntityType.Apps, nameof(Apps.Version)) { }

        protected override Task<MyCollectionsData> CreateNew() => New(new Apps());
    }

    public class BookUpdate : ItemUpdate
    {
        public BookUpdate() : base(EntityType.Books, nameof(Books.Isbn), nameof(Books.NbrPages), nameof(Books.SerieTitle), nameof(Books.SerieNumber)) { }

        /// <summary>The grid's row, shown and saved in place of a book that cannot be read (its media is gone).</summary>
        public ThumbItem FallbackThumb { get; set; }

        protected override async Task<MyCollectionsData> CreateNew()
        {
            var thumb = FallbackThumb;
            if (thumb == null) return await New(new Books());
            return new Books
            {
                Id = thumb.Id, Title = thumb.Name, OriginalTitle = thumb.OriginalTitle, Description = thumb.Description,
                AddedDate = thumb.Added, ReleaseDate = thumb.ReleaseDate, NumId = thumb.NumId, Cover = thumb.Cover,
                IsComplete = thumb.IsComplete, IsWhish = thumb.ToBuy, ToWatch = thumb.ToWatch, Watched = thumb.Seen,
                ToBeDeleted = thumb.ToBeDeleted, Media = await MediaServices.Get(thumb.Media) ?? await MediaServices.Get("None")
            };
        }
    }

    public class MovieUpdate : ItemUpdate
    {
        public MovieUpdate() : base(EntityType.Movie, nameof(Movie.Runtime), nameof(Movie.Tagline), nameof(Movie.Country), nameof(Movie.Imdb), nameof(Movie.AlloCine))
        {
            AddCast();
        }

        protected override Task<MyCollectionsData> CreateNew() => New(new Movie());
    }

    public class MusicUpdate : ItemUpdate
    {
        public MusicUpdate() : base(EntityType.Music, nameof(Music.Album), nameof(Music.Runtime), nameof(Music.BitRate)) { }

        protected override Task<MyCollectionsData> CreateNew() => New(new Music());
    }

    public class NdsUpdate : ItemUpdate
    {
        public NdsUpdate() : base(EntityType.Nds) { }

        protected override Task<MyCollectionsData> CreateNew() => New(new Nds());
    }

    public class XxxUpdate : ItemUpdate
    {
        public XxxUpdate() : base(EntityType.XXX, nameof(XXX.Runtime), nameof(XXX.Country))
        {
            AddCast();
        }

        protected override Task<MyCollectionsData> CreateNew() => New(new XXX());
    }

    /// <summary>A season: its cast, and its episodes, each edited in EditEpisode and stored with the season.</summary>
    public class SerieUpdate : ItemUpdate
    {
        private readonly ListBox _episodes = new() { DisplayMemberPath = nameof(Episode.Title) };
        private List<Episode> _items = new();

        public SerieUpdate() : base(EntityType.Series, nameof(SeriesSeason.Season), nameof(SeriesSeason.Runtime), nameof(SeriesSeason.Country),
            nameof(SeriesSeason.OfficialWebSite), nameof(SeriesSeason.TotalEpisodes), nameof(SeriesSeason.AvailableEpisodes))
        {
            AddCast();
            _episodes.MouseDoubleClick += (_, _) => Edit(_episodes.SelectedItem as Episode);
            _episodes.ContextMenu = Menu(("Add episode", (_, _) => Edit(new Episode { Id = System.Guid.NewGuid().ToString() })), ("Edit episode", (_, _) => Edit(_episodes.SelectedItem as Episode)));
            AddTab("Episodes", _episodes);
        }

        protected override Task<MyCollectionsData> CreateNew() => New(new SeriesSeason());

        protected override async void Bind()
        {
            base.Bind();
            try
            {
                if (!string.IsNullOrWhiteSpace(Entity.Id))
                    _items = await DalEpisodes.GetEpisodes(Entity.Id);
                _episodes.ItemsSource = _items;
            }
            catch (System.Exception ex)
            {
                CatchException(ex);
            }
        }

        protected override async Task SaveChildren(MyCollectionsData entity)
        {
            foreach (var episode in _items)
                await DalEpisodes.Add(episode, entity.Id);
        }

        private void Edit(Episode episode)
        {
            if (episode == null || new EditEpisode(episode) { Owner = this }.ShowDialog() != true) return;
            if (!_items.Contains(episode)) _items.Add(episode);
            _episodes.Items.Refresh();
        }
    }
}
