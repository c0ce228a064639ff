/*
 * A sink for named numeric metrics and for exceptions, each with an optional string-to-string
 * property map that defaults to null.
 */
namespace myCollections.Core.Diagnostics;

public interface ITelemetryReporter
{
    void TrackMetric(
        string name,
        double value,
        IReadOnlyDictionary<string, string>? properties = null);

    void TrackError(
        Exception exception,
        IReadOnlyDictionary<string, string>? properties = null);
}
