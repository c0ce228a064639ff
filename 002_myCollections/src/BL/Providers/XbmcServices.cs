/*
 * Reads an NFO XML document describing a movie or a series season and copies its metadata onto an
 * existing IMyCollectionsData item. The path-based overload loads the XML and passes it to the
 * XElement overload, which branches on the item's ObjectType. A few values are written straight
 * onto the item. Most are gathered into a Hashtable under string keys and handed to
 * MovieServices.Fill or SerieServices.Fill, so that call must stay last. Local poster and fanart
 * files skip the Hashtable and are attached to the item at once through RessourcesServices, while
 * web addresses are left in the Hashtable for Fill.
 */
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Holds no fields; each call keeps its working state in its own local Hashtable and in the
    /// item passed in.
    /// </summary>
    static class XbmcServices
    {
        /// <summary>
        /// Loads the whole file at nfoPath and parses it. XElement.Load throws if the file is
        /// missing or is not well-formed XML, and that exception reaches the caller before anything
        /// on the item has been changed.
        /// </summary>
        public static async Task ParseNfo(string nfoPath, IMyCollectionsData myCollectionsData)
        {
            XElement file = XElement.Load(nfoPath);
            await ParseNfo(file, myCollectionsData).ConfigureAwait(false);
        }

        /// <summary>
        /// Fills myCollectionsData in place from an already loaded NFO root element. Only
        /// EntityType.Movie and EntityType.Series have cases; for any other ObjectType the switch
        /// matches nothing and the method returns without changing the item or calling any Fill
        /// method.
        /// </summary>
        public static async Task ParseNfo(XElement file, IMyCollectionsData myCollectionsData)
        {
            // Collects the values the Fill methods consume, under keys such as "Rating", "Genres"
            // or "Image". Hashtable.Add throws ArgumentException on a repeated key, so each key
            // may be added at most once per call; the find flags and the break statements in the
            // image and video loops keep that true.
            Hashtable infos = new Hashtable();

            switch (myCollectionsData.ObjectType)
            {
                case EntityType.Movie:
                    {
                        // Makes sure both lists exist, so the item reaches MovieServices.Fill with
                        // non-null Links and Subtitles even when the NFO has nothing for them.
                        if (myCollectionsData.Links == null)
                            myCollectionsData.Links = new List<Links>();

                        if (myCollectionsData.Subtitles == null)
                            myCollectionsData.Subtitles = new List<Language>();

                        // The movie title goes straight onto the item rather than into infos; a
                        // blank title keeps whatever title the item already had.
                        string value = Util.GetElementValue(file, "title");
                        if (!string.IsNullOrWhiteSpace(value))
                            myCollectionsData.Title = value;

                        // Optional text fields are added only when non-blank, so Fill sees a
                        // missing key rather than an empty string.
                        value = Util.GetElementValue(file, "originaltitle");
                        if (!string.IsNullOrWhiteSpace(value))
                            infos.Add("OriginalTitle", value);

                        value = Util.GetElementValue(file, "trailer");
                        if (!string.IsNullOrWhiteSpace(value))
                            infos.Add("TrailerSite", value);

                        // The rating stays a string. A literal "0" counts as no rating and is left
                        // out, but a value such as "0.0" is not equal to "0" and is kept.
                        value = Util.GetElementValue(file, "rating");
                        if (!string.IsNullOrWhiteSpace(value) && value != "0")
                            infos.Add("Rating", value);

                        value = Util.GetElementValue(file, "year");
                        if (!string.IsNullOrWhiteSpace(value) && value != "0")
                        {
                            DateTime releaseDate;
                            // A year of "0" (unknown) is skipped, as for series. A full date is
                            // tried first. If that fails, a bare year becomes January 1 of that
                            // year: "1999" gives 1999-01-01.
                            if (DateTime.TryParse(value, out releaseDate))
                                myCollectionsData.ReleaseDate = releaseDate;
                            else
                            {
                                int intValue;
                                // A value that is neither a date nor an integer, such as "n/a",
                                // leaves ReleaseDate unchanged. An integer outside 1 to 9999 makes
                                // the DateTime constructor throw ArgumentOutOfRangeException,
                                // which ends the whole parse.
                                if (int.TryParse(value, out intValue))
                                    myCollectionsData.ReleaseDate = new DateTime(intValue, 1, 1);
                            }
                        }

                        // A plain number is stored as an int, so "120" becomes 120; any other text
                        // is passed to Util.TextToMins, and whatever it returns is stored under
                        // the same key.
                        value = Util.GetElementValue(file, "runtime");
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            int runtime;
                            if (int.TryParse(value, out runtime))
                                infos.Add("Runtime", runtime);
                            else
                                infos.Add("Runtime", Util.TextToMins(value));
                        }

                        // The description falls back from outline to plot to tagline, taking the
                        // first non-blank one after Util.PurgeHtml. Only one is stored: a file
                        // with a blank outline and a filled plot gets the plot, and its tagline is
                        // ignored.
                        value = Util.GetElementValue(file, "outline");
                        if (!string.IsNullOrWhiteSpace(value))
                            infos.Add("Description", Util.PurgeHtml(value));
                        else
                        {
                            value = Util.GetElementValue(file, "plot");
                            if (!string.IsNullOrWhiteSpace(value))
                                infos.Add("Description", Util.PurgeHtml(value));
                            else
                            {
                                value = Util.GetElementValue(file, "tagline");
                                if (!string.IsNullOrWhiteSpace(value))
                                    infos.Add("Description", Util.PurgeHtml(value));
                            }
                        }

                        // Descendants searches every depth, so genre elements anywhere in the
                        // document are gathered in document order. Empty genre values are kept as
                        // they are, and the "Genres" key is added even when the list is empty.
                        var query = from item in file.Descendants("genre")
                                    select item;
                        XElement[] genresNElements = query.ToArray();
                        List<string> genres = new List<string>();

                        foreach (var node in genresNElements)
                            genres.Add(node.Value);

                        infos.Add("Genres", genres);

                        // The director name is resolved to an Artist through ArtistServices.Get
                        // and wrapped in a one-item list under "Director".
                        value = Util.GetElementValue(file, "director");
                        if (!string.IsNullOrWhiteSpace(value))
                            infos.Add("Director", new List<Artist> { await ArtistServices.Get(value, false) });

                        // The studio text is stored under the "Editor" key after Util.PurgeHtml.
                        value = Util.GetElementValue(file, "studio");
                        if (!string.IsNullOrWhiteSpace(value))
                            infos.Add("Editor", Util.PurgeHtml(value));

                        // The file path is replaced only when the NFO supplies a non-blank one.
                        value = Util.GetElementValue(file, "filenameandpath");
                        if (!string.IsNullOrWhiteSpace(value))
                            myCollectionsData.FilePath = value;

                        // The added date and watched flag are applied only if they parse.
                        // bool.TryParse accepts "true" or "false" in any letter case, so a value
                        // such as "1" or "yes" leaves Watched as it was.
                        value = Util.GetElementValue(file, "dateadded");
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            DateTime addeDateTime;
                            if (DateTime.TryParse(value, out addeDateTime))
                                myCollectionsData.AddedDate = addeDateTime;
                        }

                        value = Util.GetElementValue(file, "watched");
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            bool watched;
                            if (bool.TryParse(value, out watched))
                                myCollectionsData.Watched = watched;
                        }

                        query = from item in file.Descendants("actor")
                                select item;
                        XElement[] actorElements = query.ToArray();
                        List<Artist> artists = new List<Artist>();

                        // Each actor with a non-blank name is resolved through ArtistServices.Get;
                        // actors for which it returns null are dropped from the list.
                        foreach (var node in actorElements)
                        {
                            value = Util.GetElementValue(node, "name");
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                Artist artist = await ArtistServices.Get(value, false).ConfigureAwait(false);
                                if (artist != null)
                                {
                                    value = Util.GetElementValue(node, "thumb");
                                    if (!string.IsNullOrWhiteSpace(value))
                                    {
                                        // A thumb is loaded only when the artist has no picture
                                        // yet, so an existing picture is never replaced.
                                        if (artist.Picture == null || artist.Picture.Length == 0)
                                        {
                                            // Only an http value ending in .png, .jpg or .jpeg is
                                            // fetched with Util.GetImage. Any other value,
                                            // including an http address with another ending, is
                                            // read as a local path by Util.GetLocalImage. EndsWith
                                            // is case-sensitive here, so a name ending in ".JPG"
                                            // takes the local route.
                                            if ((value.StartsWith("http")) && (value.EndsWith(".png") || value.EndsWith(".jpg") || value.EndsWith(".jpeg")))
                                                artist.Picture = Util.GetImage(value);
                                            else
                                                artist.Picture = await Util.GetLocalImage(value);
                                        }
                                    }

                                    artists.Add(artist);
                                }
                            }
                        }

                        // The "Artist" key is always present, possibly holding an empty list.
                        infos.Add("Artist", artists);

                        // Descendants also returns thumb elements nested inside actor entries, so
                        // the poster and fanart searches below see actor thumbs as well as the
                        // movie's own.
                        query = from item in file.Descendants("thumb")
                                select item;
                        IEnumerable<XElement> thumbElements = query.ToArray();

                        // Poster candidates are thumbs whose value contains "poster" or "Poster".
                        // Contains is case-sensitive, so a value holding only "POSTER" is not a
                        // candidate.
                        IEnumerable<XElement> imagesElements = thumbElements.Where(x => x.Value.Contains("poster") || x.Value.Contains("Poster"));
                        // basepath prefixes relative image paths. The ?? keeps a null out of
                        // Path.Combine, which throws ArgumentNullException on null; with the empty
                        // string, Path.Combine returns the image value unchanged. A rooted image
                        // value overrides basepath in any case.
                        string basepath = Util.GetElementValue(file, "basepath") ?? string.Empty;
                        // Records whether a poster was settled, either as a web address in infos
                        // or as a local file already attached. It stops the fallback below from
                        // adding a second Image key.
                        bool find = false;

                        foreach (XElement image in imagesElements)
                        {
                            // Candidates are taken in document order, and each is tested as a web
                            // image and then as an existing file. The first one that passes either
                            // test ends the loop; candidates that pass neither are skipped.
                            if ((image.Value.StartsWith("http")) && (image.Value.EndsWith(".png") || image.Value.EndsWith(".jpg") || image.Value.EndsWith(".jpeg")))
                            {
                                infos.Add(RessourceType.Image.ToString(), image.Value);
                                find = true;
                                break;
                            }
                            else if (File.Exists(Path.Combine(basepath, image.Value)))
                            {
                                // A local poster goes straight into the resources instead of into
                                // infos, as the default cover; the local backdrop below goes in as
                                // a background.
                                await RessourcesServices.AddImage(await Util.GetLocalImage(Path.Combine(basepath, image.Value)), myCollectionsData, true);
                                find = true;
                                break;
                            }
                        }

                        // Without a usable poster, the first thumb whose value starts with "http"
                        // is used, with no extension check; this may be an actor thumb. If no
                        // thumb starts with "http", no Image key is set.
                        if (!find && thumbElements.Any())
                        {
                            XElement firstImage = thumbElements.FirstOrDefault(x => x.Value.StartsWith("http"));
                            if (firstImage != null)
                                infos.Add(RessourceType.Image.ToString(), firstImage.Value);
                        }

                        // Fanart is matched on a lowercase "fanart" only. A web address is
                        // accepted with any extension and goes into infos as the Background; an
                        // existing local file is attached at once. At most one background is
                        // taken.
                        imagesElements = thumbElements.Where(x => x.Value.Contains("fanart"));
                        foreach (XElement image in imagesElements)
                        {
                            if (image.Value.StartsWith("http"))
                            {
                                infos.Add(RessourceType.Background.ToString(), image.Value);
                                break;
                            }
                            else if (File.Exists(Path.Combine(basepath, image.Value)))
                            {
                                await RessourcesServices.AddBackgroundAsync(await Util.GetLocalImage(Path.Combine(basepath, image.Value)), myCollectionsData);
                                break;
                            }
                        }

                        // The first video element that carries a codec, a width and a height sets
                        // "Format"; elements missing any of them are skipped and the next one is
                        // tried.
                        query = from item in file.Descendants("video")
                                select item;
                        IEnumerable<XElement> videoElements = query.ToArray();

                        foreach (XElement video in videoElements)
                        {
                            value = Util.GetElementValue(video, "codec");
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                string width = Util.GetElementValue(video, "width");
                                string height = Util.GetElementValue(video, "height");
                                if (!string.IsNullOrWhiteSpace(height) && !string.IsNullOrWhiteSpace(width))
                                {
                                    // GetFormat receives the height before the width. int.Parse
                                    // throws FormatException on a non-numeric value, which ends
                                    // the parse before MovieServices.Fill. The item keeps the
                                    // values already written directly to it and any local images
                                    // already attached.
                                    infos.Add("Format", await CommonServices.GetFormat(value, int.Parse(height), int.Parse(width)));

                                    // The aspect is optional. The loop stops either way, because
                                    // Format is already set and a second match would repeat the
                                    // key.
                                    value = Util.GetElementValue(video, "aspect");
                                    if (string.IsNullOrWhiteSpace(value))
                                        break;
                                    infos.Add("DisplayAspectRatio", await CommonServices.GetAspectRatio(value));
                                    break;
                                }
                            }
                        }

                        // An audio entry is kept only when it has both a codec and a language.
                        // "Audios" is added only when at least one entry is kept, unlike Genres
                        // and Artist, which are always present.
                        query = from item in file.Descendants("audio")
                                select item;
                        List<Audio> audios = new List<Audio>();
                        IEnumerable<XElement> audioElements = query.ToArray();
                        foreach (XElement audioElement in audioElements)
                        {
                            value = Util.GetElementValue(audioElement, "codec");
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                string language = Util.GetElementValue(audioElement, "language");
                                if (!string.IsNullOrWhiteSpace(language))
                                    audios.Add(await AudioServices.GetAudio(value, language));
                            }
                        }

                        if (audios.Count > 0)
                            infos.Add("Audios", audios);

                        // Subtitle languages are kept as raw strings, and the "Subs" key is left
                        // out when none are found.
                        query = from item in file.Descendants("subtitle")
                                select item;
                        List<string> subs = new List<string>();
                        IEnumerable<XElement> subElements = query.ToArray();
                        foreach (XElement subElement in subElements)
                        {
                            value = Util.GetElementValue(subElement, "language");
                            if (!string.IsNullOrWhiteSpace(value))
                                subs.Add(value);
                        }

                        if (subs.Count > 0)
                            infos.Add("Subs", subs);

                        // Fill runs last so it sees every key gathered above. The as cast yields
                        // null for an item that is not a Movie.
                        await MovieServices.Fill(infos, myCollectionsData as Movie, false).ConfigureAwait(false);

                        break;
                    }
                case EntityType.Series:
                {
                    // This branch acts only when the item is a SeriesSeason. Any other item with
                    // ObjectType Series is left unchanged, and nothing is filled.
                    if (myCollectionsData is SeriesSeason seriesSeason)
                    {
                        // The season path mirrors the movie path, with these differences: the show
                        // title goes into infos under "Title" instead of onto the item, a rating
                        // of "0" is kept, and Links and Subtitles are not initialised.
                        string valueSerie = Util.GetElementValue(file, "showtitle");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("Title", valueSerie);

                        valueSerie = Util.GetElementValue(file, "trailer");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("TrailerSite", valueSerie);

                        valueSerie = Util.GetElementValue(file, "rating");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("Rating", valueSerie);

                        string value = Util.GetElementValue(file, "filenameandpath");
                        if (!string.IsNullOrWhiteSpace(value))
                            myCollectionsData.FilePath = value;

                        // The season must be a plain integer. int.Parse throws FormatException on
                        // anything else, such as "S01", which ends the parse before
                        // SerieServices.Fill.
                        valueSerie = Util.GetElementValue(file, "season");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            seriesSeason.Season = int.Parse(valueSerie);
                     
                        // The year rules match the movie branch: a full date is tried first, a
                        // bare year becomes January 1 of that year, and "0" is skipped.
                        valueSerie = Util.GetElementValue(file, "year");
                        if (!string.IsNullOrWhiteSpace(valueSerie) && valueSerie != "0")
                        {
                            if (DateTime.TryParse(valueSerie, out DateTime releaseDate))
                                seriesSeason.ReleaseDate = releaseDate;
                            else if (int.TryParse(valueSerie, out var parseValue))
                                seriesSeason.ReleaseDate = new DateTime(parseValue, 1, 1);
                        }

                        // Runtime follows the same rule as for movies: "45" is stored as 45, and
                        // any other text goes through Util.TextToMins.
                        valueSerie = Util.GetElementValue(file, "runtime");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                        {
                            if (int.TryParse(valueSerie, out int runtime))
                                infos.Add("Runtime", runtime);
                            else
                                infos.Add("Runtime", Util.TextToMins(valueSerie));
                        }

                        // The description uses the same outline, plot, tagline fallback, and at
                        // most one of them is stored.
                        valueSerie = Util.GetElementValue(file, "outline");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("Description", Util.PurgeHtml(valueSerie));
                        else
                        {
                            valueSerie = Util.GetElementValue(file, "plot");
                            if (!string.IsNullOrWhiteSpace(valueSerie))
                                infos.Add("Description", Util.PurgeHtml(valueSerie));
                            else
                            {
                                valueSerie = Util.GetElementValue(file, "tagline");
                                if (!string.IsNullOrWhiteSpace(valueSerie))
                                    infos.Add("Description", Util.PurgeHtml(valueSerie));
                            }
                        }

                        var querySeries = from item in file.Descendants("genre")
                                          select item;
                        XElement[] genresSeriesNElements = querySeries.ToArray();
                        List<string> genresSeries = new List<string>();

                        foreach (var node in genresSeriesNElements)
                            genresSeries.Add(node.Value);

                        infos.Add("Genres", genresSeries);

                        // The director is resolved through ArtistServices.Get and stored as a
                        // one-item list, as in the movie branch.
                        valueSerie = Util.GetElementValue(file, "director");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("Director", new List<Artist> { await ArtistServices.Get(valueSerie, false) });

                        valueSerie = Util.GetElementValue(file, "studio");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                            infos.Add("Editor", Util.PurgeHtml(valueSerie));

                        valueSerie = Util.GetElementValue(file, "dateadded");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                        {
                            DateTime addeDateTime;
                            if (DateTime.TryParse(valueSerie, out addeDateTime))
                                seriesSeason.AddedDate = addeDateTime;
                        }

                        valueSerie = Util.GetElementValue(file, "watched");
                        if (!string.IsNullOrWhiteSpace(valueSerie))
                        {
                            bool watched;
                            if (bool.TryParse(valueSerie, out watched))
                                seriesSeason.Watched = watched;
                        }

                        querySeries = from item in file.Descendants("actor")
                                      select item;
                        XElement[] actorSeriesElements = querySeries.ToArray();
                        List<Artist> artistsSeries = new List<Artist>();

                        foreach (var node in actorSeriesElements)
                        {
                            valueSerie = Util.GetElementValue(node, "name");
                            if (!string.IsNullOrWhiteSpace(valueSerie))
                            {
                                Artist artist = await ArtistServices.Get(valueSerie, false);
                                if (artist != null)
                                {
                                    valueSerie = Util.GetElementValue(node, "thumb");
                                    if (!string.IsNullOrWhiteSpace(valueSerie))
                                    {
                                        if (artist.Picture == null || artist.Picture.Length == 0)
                                        {
                                            // Unlike the movie branch, any actor thumb starting
                                            // with "http" is fetched by Util.GetImage whatever its
                                            // ending; everything else is read as a local path.
                                            if (valueSerie.StartsWith("http"))
                                                artist.Picture = Util.GetImage(valueSerie);
                                            else
                                                artist.Picture = await Util.GetLocalImage(valueSerie);
                                        }
                                    }

                                    artistsSeries.Add(artist);
                                }
                            }
                        }

                        infos.Add("Artist", artistsSeries);

                        // As for movies, these thumb elements include the ones nested inside actor
                        // entries.
                        querySeries = from item in file.Descendants("thumb")
                                      select item;
                        IEnumerable<XElement> thumbSeriesElements = querySeries.ToArray();

                        IEnumerable<XElement> imagesSeriesElements = thumbSeriesElements.Where(x => x.Value.Contains("poster") || x.Value.Contains("Poster"));

                        bool findImage = false;

                        // Candidates are again taken in document order, and the first web image or
                        // existing file wins.
                        foreach (XElement image in imagesSeriesElements)
                        {
                            if ((image.Value.StartsWith("http")) && (image.Value.EndsWith(".png") || image.Value.EndsWith(".jpg") || image.Value.EndsWith(".jpeg")))
                            {
                                infos.Add(RessourceType.Image.ToString(), image.Value);
                                findImage = true;
                                break;
                            }
                            else if (File.Exists(image.Value))
                            {
                                await RessourcesServices.AddImage(await Util.GetLocalImage(image.Value), myCollectionsData, true);
                                findImage = true;
                                break;
                            }
                        }

                        // The fallback takes the first thumb starting with "http", which may be an
                        // actor thumb. findImage keeps the Image key from being added twice.
                        if (!findImage && thumbSeriesElements.Any())
                        {
                            XElement firstImage = thumbSeriesElements.FirstOrDefault(x => x.Value.StartsWith("http"));
                            if (firstImage != null)
                                infos.Add(RessourceType.Image.ToString(), firstImage.Value);
                        }

                        // Only one background is taken: a web address goes into infos, and an
                        // existing local file is attached at once as given.
                        imagesSeriesElements = thumbSeriesElements.Where(x => x.Value.Contains("fanart"));
                        foreach (XElement image in imagesSeriesElements)
                        {
                            if (image.Value.StartsWith("http"))
                            {
                                infos.Add(RessourceType.Background.ToString(), image.Value);
                                break;
                            }
                            else if (File.Exists(image.Value))
                            {
                                await RessourcesServices.AddBackgroundAsync(await Util.GetLocalImage(image.Value), myCollectionsData);
                                break;
                            }
                        }

                        querySeries = from item in file.Descendants("video")
                                      select item;
                        IEnumerable<XElement> videoSeriesElements = querySeries.ToArray();

                        foreach (XElement video in videoSeriesElements)
                        {
                            valueSerie = Util.GetElementValue(video, "codec");
                            if (!string.IsNullOrWhiteSpace(valueSerie))
                            {
                                string width = Util.GetElementValue(video, "width");
                                string height = Util.GetElementValue(video, "height");
                                if (!string.IsNullOrWhiteSpace(height) && !string.IsNullOrWhiteSpace(width))
                                {
                                    // The height is passed before the width. As above, a
                                    // non-numeric width or height makes int.Parse throw and ends
                                    // the parse.
                                    infos.Add("Format", await CommonServices.GetFormat(valueSerie, int.Parse(height), int.Parse(width)));

                                    valueSerie = Util.GetElementValue(video, "aspect");
                                    if (string.IsNullOrWhiteSpace(valueSerie))
                                        break;
                                    infos.Add("DisplayAspectRatio", await CommonServices.GetAspectRatio(valueSerie));
                                    break;
                                }
                            }
                        }

                        // Audio entries need both a codec and a language, and "Audios" is set only
                        // when at least one is kept.
                        querySeries = from item in file.Descendants("audio")
                                      select item;
                        List<Audio> audiosSeries = new List<Audio>();
                        IEnumerable<XElement> audioSeriesElements = querySeries.ToArray();
                        foreach (XElement audioElement in audioSeriesElements)
                        {
                            valueSerie = Util.GetElementValue(audioElement, "codec");
                            if (!string.IsNullOrWhiteSpace(valueSerie))
                            {
                                string language = Util.GetElementValue(audioElement, "language");
                                if (!string.IsNullOrWhiteSpace(language))
                                    audiosSeries.Add(await AudioServices.GetAudio(valueSerie, language));
                            }
                        }

                        if (audiosSeries.Count > 0)
                            infos.Add("Audios", audiosSeries);

                        // Subtitle languages are gathered as strings, and "Subs" is omitted when
                        // there are none.
                        querySeries = from item in file.Descendants("subtitle")
                                      select item;
                        List<string> subsSeries = new List<string>();
                        IEnumerable<XElement> subSeriesElements = querySeries.ToArray();
                        foreach (XElement subElement in subSeriesElements)
                        {
                            valueSerie = Util.GetElementValue(subElement, "language");
                            if (!string.IsNullOrWhiteSpace(valueSerie))
                                subsSeries.Add(valueSerie);
                        }

                        if (subsSeries.Count > 0)
                            infos.Add("Subs", subsSeries);

                            // The typed seriesSeason from the pattern match is passed on, so Fill
                            // receives a non-null SeriesSeason. It runs last so it sees every key
                            // gathered above.
                            await SerieServices.Fill(infos, seriesSeason, false);
                    }
                    break;
                }
            }
        }
    }
}
