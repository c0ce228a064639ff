// Stand-in for the telemetry/licence API server: runs TelemetryApiHost. Point the program at it with
// MYCOLLECTIONS_TELEMETRY_API_BASE=http://127.0.0.1:<port>/api/ (start with --urls http://127.0.0.1:<port>
// and --DataFile <path to a JSON file like sample-data.json>).
TelemetryApi.TelemetryApiHost.Build(args).Run();
