// Stand-in for the sites the program's web look-ups read: the games catalogue API and its image host
// (TheGamesDbServices), the store's search and product pages (AmazonScreenscrap), the movie database API for
// people and its image host (TheMovieDbServices), the adult film database's performer pages (IafdServices) and the
// adult DVD store's performer pages (AdultdvdempireServices). Every answer is built from the JSON file named by
// the DataFile setting (--DataFile <path>; default sample-data.json beside it): its games and people, found by
// title, name, barcode or id. Cover bytes are the files of the covers folder beside that JSON file.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WebLookups;

public static class WebLookupsHost
{
    static readonly CultureInfo UsCulture = new("en-US");

    /// <summary>Builds the server; start it with StartAsync/Run and read the bound address from app.Urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataFile = Path.GetFullPath(app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var coversDir = Path.Combine(Path.GetDirectoryName(dataFile)!, "covers");
        string[] getHead = ["GET", "HEAD"];

        IEnumerable<JsonObject> Items(string name) => (data[name] as JsonArray ?? []).OfType<JsonObject>();
        IEnumerable<JsonObject> Games() => Items("games");
        IEnumerable<JsonObject> People() => Items("people");
        JsonObject? ById(IEnumerable<JsonObject> items, string? id) => items.FirstOrDefault(item => Str(item, "id") == id);

        IResult Cover(string? file)
        {
            var path = string.IsNullOrWhiteSpace(file) ? null : Path.Combine(coversDir, Path.GetFileName(file));
            return path is not null && File.Exists(path)
                ? Results.File(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg")
                : Results.NotFound();
        }

        // --- Games catalogue API (v1) and its image host ---
        app.MapGet("/thegamesdb/v1/Games/ByGameName", (string? apikey, string? name, string? filter) =>
        {
            // Any apikey that is not blank passes, so a wrong key still gets games. The real
            // catalogue API checks the key itself, while this stub answers 403 only when the key
            // is missing or blank.
            if (string.IsNullOrWhiteSpace(apikey)) return Results.StatusCode(403);
            // filter=[8] keeps the games of the listed platform numbers.
            var platforms = (filter ?? "").Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return GamesAnswer(Games().Where(game => Has(Str(game, "title"), name)
                && (platforms.Length == 0 || platforms.Contains(Str(game, "platform")))), null);
        });
        app.MapGet("/thegamesdb/v1/Games/ByGameID", (string? apikey, string? id, string? fields) =>
        {
            if (string.IsNullOrWhiteSpace(apikey)) return Results.StatusCode(403);
            var ids = (id ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return GamesAnswer(Games().Where(game => ids.Contains(Str(game, "id"))), fields);
        });
        // <id>-1.jpg: the game's cover (boxart, any size) or its screenshot.
        app.MapMethods("/thegamesdb/cdn/images/{size}/boxart/front/{file}", getHead,
            (string file) => Cover(Str(ById(Games(), file.Split('-')[0]), "cover")));
        app.MapMethods("/thegamesdb/cdn/images/{size}/screenshots/{file}", getHead,
            (string file) => Cover(Str(ById(Games(), file.Split('-')[0]), "screenshot")));

        // --- Store pages, per country: search by keywords or barcode, product page by ASIN ---
        app.MapGet("/amazon/{country}/s", (HttpRequest request, string? k, string? i) =>
        {
            // Only games are in the file, so only the video games index (or none) finds anything.
            var games = i is null or "videogames"
                ? Games().Where(game => Has(Str(game, "title"), k) || Str(game, "barcode") == k?.Trim())
                : [];
            return Html(string.Concat(games.Select(game =>
                $"<div data-component-type=\"s-search-result\" data-asin=\"{H(Str(game, "asin"))}\">"
                + Img("s-image", CoverUrl(request, Str(game, "cover")))
                + $"<h2><a href=\"/dp/{H(Str(game, "asin"))}\"><span>{H(Str(game, "title"))}</span></a></h2></div>")));
        });
        app.MapGet("/amazon/{country}/dp/{asin}", (HttpRequest request, string asin) =>
        {
            var game = Games().FirstOrDefault(item => Str(item, "asin") == asin);
            if (game is null) return Results.NotFound();
            var bullets = new StringBuilder();
            foreach (var (label, value) in new[]
                     {
                         ("Platform", Str(game, "platformName")),
                         ("Release date", UsDate(Str(game, "releaseDate"))),
                         ("EAN", Str(game, "barcode"))
                     })
                if (!string.IsNullOrWhiteSpace(value))
                    bullets.Append($"<li><span><span class=\"a-text-bold\">{label} \u200f:\u200e</span> <span>{H(value)}</span></span></li>");
            return Html($"<span id=\"productTitle\">{H(Str(game, "title"))}</span>"
                + Tag("<a id=\"bylineInfo\">{0}</a>", Str(game, "publisher"))
                + Img(null, CoverUrl(request, Str(game, "cover")), "landingImage")
                + Tag("<div id=\"productDescription\"><p>{0}</p></div>", Str(game, "overview"))
                + $"<div id=\"detailBullets_feature_div\"><ul>{bullets}</ul></div>");
        });

        // --- Movie database API (v3) for people, and its image host ---
        app.MapGet("/tmdb/3/search/person", (string? api_key, string? query) =>
        {
            // Any api_key that is not blank passes, so a wrong key still finds people. The real
            // movie database API refuses keys it does not know with this same 401 answer.
            if (string.IsNullOrWhiteSpace(api_key)) return Results.Json(new { status_code = 7 }, statusCode: 401);
            var results = new JsonArray(People().Where(person => Has(Str(person, "name"), query))
                .Select(person => (JsonNode)new JsonObject
                {
                    ["id"] = person["id"]?.DeepClone(),
                    ["name"] = Str(person, "name"),
                    ["profile_path"] = ProfilePath(person)
                }).ToArray());
            // Every match is sent on page 1 with no total_pages field, whereas the real search
            // splits its results into pages of 20 and reports total_pages.
            return Json(new JsonObject { ["page"] = 1, ["results"] = results, ["total_results"] = results.Count });
        });
        app.MapGet("/tmdb/3/person/{id}", (string? api_key, string id) =>
        {
            if (string.IsNullOrWhiteSpace(api_key)) return Results.Json(new { status_code = 7 }, statusCode: 401);
            var person = ById(People(), id);
            if (person is null) return Results.Json(new { status_code = 34 }, statusCode: 404);
            return Json(new JsonObject
            {
                ["id"] = person["id"]?.DeepClone(),
                ["name"] = Str(person, "name"),
                ["also_known_as"] = person["aka"]?.DeepClone() ?? new JsonArray(),
                ["biography"] = Str(person, "bio") ?? "",
                ["birthday"] = Str(person, "birthday"),
                ["place_of_birth"] = Str(person, "birthplace"),
                ["homepage"] = Str(person, "website"),
                ["profile_path"] = ProfilePath(person)
            });
        });
        app.MapMethods("/tmdb/t/p/original/{file}", getHead, (string file) => Cover(file));

        // --- Adult film database: performer search (female and male tables) and performer page ---
        app.MapGet("/iafd/results.asp", (HttpRequest request, string? searchstring) =>
        {
            var found = People().Where(person => Has(Str(person, "name"), searchstring)).ToList();
            string Table(string id, string gender) => $"<table id=\"{id}\"><tr><th>Image</th><th>Name</th><th>AKA</th></tr>"
                + string.Concat(found.Where(person => Str(person, "gender") == gender).Select(person =>
                    $"<tr><td><a href=\"/person.rme/perfid={H(Str(person, "id"))}\">{Img(null, CoverUrl(request, Str(person, "picture")))}</a></td>"
                    + $"<td><a href=\"/person.rme/perfid={H(Str(person, "id"))}\">{H(Str(person, "name"))}</a></td><td>{H(Aka(person))}</td></tr>"))
                + "</table>";
            return Html(Table("tblFem", "f") + Table("tblMal", "m"));
        });
        app.MapGet("/iafd/person.rme/{key}", (HttpRequest request, string key) =>
        {
            var person = key.StartsWith("perfid=", StringComparison.Ordinal) ? ById(People(), key["perfid=".Length..]) : null;
            if (person is null) return Results.NotFound();
            var bio = new StringBuilder();
            foreach (var (heading, value) in new[]
                     {
                         ("Performer AKA", Aka(person)),
                         ("Birthday", UsDate(Str(person, "birthday"))),
                         ("Birthplace", Str(person, "birthplace")),
                         ("Ethnicity", Str(person, "ethnicity")),
                         ("Measurements", Str(person, "measurements"))
                     })
                if (!string.IsNullOrWhiteSpace(value))
                    bio.Append($"<p class=\"bioheading\">{heading}</p><p class=\"biodata\">{H(value)}</p>");
            return Html($"<h1>{H(Str(person, "name"))}</h1><div id=\"headshot\">{Img(null, CoverUrl(request, Str(person, "picture")))}</div>{bio}");
        });

        // --- Adult DVD store: performer search and performer page (/<id>/<name>-pornstars.html) ---
        app.MapGet("/ade/performer/search", (HttpRequest request, string? q) =>
            Html(string.Concat(People().Where(person => Has(Str(person, "name"), q)).Select(person =>
                $"<div class=\"performer\"><a href=\"/{H(Str(person, "id"))}/{Slug(Str(person, "name"))}-pornstars.html\" title=\"{H(Str(person, "name"))}\">"
                + Img(null, CoverUrl(request, Str(person, "picture"))) + $"<span>{H(Str(person, "name"))}</span></a></div>"))));
        app.MapGet("/ade/{id:int}/{page}", (HttpRequest request, int id, string page) =>
        {
            var person = page.EndsWith("-pornstars.html", StringComparison.Ordinal) ? ById(People(), id.ToString(CultureInfo.InvariantCulture)) : null;
            if (person is null) return Results.NotFound();
            return Html($"<h1>{H(Str(person, "name"))}</h1>"
                + $"<div class=\"performer-image\">{Img(null, CoverUrl(request, Str(person, "picture")))}</div>"
                + Tag("<div id=\"performerBio\">{0}</div>", Str(person, "bio")));
        });

        // Pictures the HTML pages name.
        app.MapMethods("/covers/{file}", getHead, (string file) => Cover(file));

        return app;
    }

    /// <summary>data.games as the API gives it; overview, youtube and genres only when fields asks for them.</summary>
    static IResult GamesAnswer(IEnumerable<JsonObject> games, string? fields)
    {
        var wanted = (fields ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new JsonArray();
        foreach (var game in games)
        {
            var item = new JsonObject
            {
                ["id"] = game["id"]?.DeepClone(),
                ["game_title"] = Str(game, "title"),
                ["release_date"] = Str(game, "releaseDate"),
                ["platform"] = game["platform"]?.DeepClone()
            };
            if (wanted.Contains("overview")) item["overview"] = Str(game, "overview");
            if (wanted.Contains("youtube")) item["youtube"] = Str(game, "youtube");
            if (wanted.Contains("genres")) item["genres"] = game["genres"]?.DeepClone();
            list.Add(item);
        }
        return Json(new JsonObject
        {
            ["code"] = 200,
            ["status"] = "Success",
            ["data"] = new JsonObject { ["count"] = list.Count, ["games"] = list }
        });
    }

    static string? Str(JsonObject? item, string key) => item?[key]?.ToString();

    static bool Has(string? text, string? part)
        => !string.IsNullOrWhiteSpace(part) && text?.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase) == true;

    static string Aka(JsonObject person) => string.Join(", ", (person["aka"] as JsonArray ?? []).Select(name => name?.ToString()));

    static string? ProfilePath(JsonObject person) => Str(person, "picture") is { } file ? "/" + file : null;

    static string? UsDate(string? isoDate)
        => DateTime.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("MMMM d, yyyy", UsCulture) : null;

    static string? CoverUrl(HttpRequest request, string? file)
        => file is null ? null : $"{request.Scheme}://{request.Host}/covers/{Uri.EscapeDataString(file)}";

    static string Slug(string? name) => string.Concat((name ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-'));

    static string H(string? text) => WebUtility.HtmlEncode(text ?? "");

    static string Img(string? cssClass, string? url, string? id = null)
        => url is null ? "" : $"<img{(id is null ? "" : $" id=\"{id}\"")}{(cssClass is null ? "" : $" class=\"{cssClass}\"")} src=\"{H(url)}\"/>";

    static string Tag(string format, string? value) => string.IsNullOrWhiteSpace(value) ? "" : string.Format(format, H(value));

    static IResult Html(string body) => Results.Content($"<!DOCTYPE html><html><body>{body}</body></html>", "text/html; charset=utf-8");

    static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");
}
