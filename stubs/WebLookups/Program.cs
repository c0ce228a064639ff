// Stand-in for the game and people look-up sites: runs WebLookupsHost. Start with --urls http://127.0.0.1:<port>
// and --DataFile <path to a JSON file like sample-data.json, covers/ beside it>, then point the program at it:
// MYCOLLECTIONS_THEGAMESDB_API_BASE=http://127.0.0.1:<port>/thegamesdb/v1
// MYCOLLECTIONS_THEGAMESDB_CDN_BASE=http://127.0.0.1:<port>/thegamesdb/cdn
// MYCOLLECTIONS_AMAZON_SITE_BASE=http://127.0.0.1:<port>/amazon/{0}
// MYCOLLECTIONS_TMDB_API_BASE=http://127.0.0.1:<port>/tmdb/3
// MYCOLLECTIONS_TMDB_IMAGE_BASE=http://127.0.0.1:<port>/tmdb/t/p/original
// MYCOLLECTIONS_IAFD_SITE_BASE=http://127.0.0.1:<port>/iafd
// MYCOLLECTIONS_ADULTDVDEMPIRE_SITE_BASE=http://127.0.0.1:<port>/ade
WebLookups.WebLookupsHost.Build(args).Run();
