// Stand-in for the sync API server: runs SyncApiHost. Point the program at it with
// MYCOLLECTIONS_SYNC_API_BASE=http://127.0.0.1:<port>/api/ (start with --urls http://127.0.0.1:<port>).
SyncApi.SyncApiHost.Build(args).Run();
