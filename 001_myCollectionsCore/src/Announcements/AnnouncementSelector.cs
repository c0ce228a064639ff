/*
 * Picks at most one banner announcement for a request. SelectNext indexes the caller's receipts by
 * announcement id, filters the candidates through IsEligible, and orders the remaining ones by
 * priority, then start time, then id, all descending. IsEligible checks content, status, display
 * mode, schedule, platform, channel, locale, audience and app-version targeting, and the
 * promotional opt-out. Only after all of these, and only when a receipt is given, does it apply
 * dismissal, display-count and cooldown limits. Version bounds are parsed from their strings on
 * each call, and a bound that fails to parse excludes the announcement.
 */
namespace myCollections.Core.Announcements;

/// <summary>
/// Applies the server-side eligibility rules before an announcement can enter a client response.
/// </summary>
public static class AnnouncementSelector
{
    /// <summary>
    /// Selects the highest-priority announcement for a resolved request context.
    /// </summary>
    /// <remarks>
    /// Sponsored entries remain subject to the normal targeting, schedule, version, and display-state rules,
    /// and are excluded when <see cref="AnnouncementContext.PromotionalAnnouncementsEnabled" /> is false.
    /// </remarks>
    public static Announcement? SelectNext(
        IEnumerable<Announcement> announcements,
        AnnouncementContext context,
        IEnumerable<AnnouncementReceipt>? receipts = null)
    {
        ArgumentNullException.ThrowIfNull(announcements);
        ArgumentNullException.ThrowIfNull(context);

        // Null receipts and non-positive ids are dropped; when several receipts share an id, the
        // last one in the sequence is kept.
        var receiptsById = (receipts ?? [])
            .Where(receipt => receipt is not null && receipt.AnnouncementId > 0)
            .GroupBy(receipt => receipt.AnnouncementId)
            .ToDictionary(group => group.Key, group => group.Last());

        // Ties on priority go to the later start, then to the higher id: of two priority-5
        // announcements with equal starts and ids 7 and 9, id 9 wins. The result is null when
        // nothing is eligible.
        return announcements
            .Where(announcement => IsEligible(
                announcement,
                context,
                FindReceipt(announcement, receiptsById)))
            .OrderByDescending(announcement => announcement.Priority)
            .ThenByDescending(announcement => announcement.StartsAtUtc)
            .ThenByDescending(announcement => announcement.Id)
            .FirstOrDefault();
    }

    /// <summary>Determines whether an announcement satisfies every targeted display rule.</summary>
    /// <remarks>
    /// A non-null receipt enforces dismissal, maximum displays, and cooldown controls. Passing
    /// <see langword="null" /> evaluates only delivery constraints.
    /// </remarks>
    public static bool IsEligible(
        Announcement announcement,
        AnnouncementContext context,
        AnnouncementReceipt? receipt = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A null announcement or one with a non-positive id is simply ineligible, while a null
        // context throws.
        if (announcement is null || announcement.Id <= 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(announcement.Title)
            || string.IsNullOrWhiteSpace(announcement.Body))
        {
            return false;
        }

        // A blank status is treated as published; any other value must match Published, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(announcement.Status)
            && !string.Equals(announcement.Status, AnnouncementStatuses.Published, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(announcement.DisplayMode, AnnouncementDisplayModes.Banner, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The start is inclusive and the end exclusive: an announcement ending exactly at NowUtc
        // is no longer shown, and one without an end never expires.
        if (announcement.StartsAtUtc > context.NowUtc
            || (announcement.EndsAtUtc.HasValue && announcement.EndsAtUtc.Value <= context.NowUtc))
        {
            return false;
        }

        if (!MatchesValue(announcement.Platforms, context.Platform)
            || !MatchesValue(announcement.Channels, context.Channel)
            || !MatchesLocale(announcement.Locales, context.Locale)
            || !MatchesAudience(announcement.Audience, context.Edition))
        {
            return false;
        }

        if (!MatchesVersionRange(announcement, context.AppVersion))
        {
            return false;
        }

        // The promotional opt-out applies only to sponsored entries.
        if (!context.PromotionalAnnouncementsEnabled && announcement.Sponsored)
        {
            return false;
        }

        // Without a receipt, no per-account history is applied.
        if (receipt is null)
        {
            return true;
        }

        if (receipt.DismissedAtUtc.HasValue)
        {
            return false;
        }

        // A MaxDisplays of zero or less means unlimited; with a limit of 3, a DisplayCount of 3
        // excludes the announcement.
        if (announcement.MaxDisplays > 0 && receipt.DisplayCount >= announcement.MaxDisplays)
        {
            return false;
        }

        // With CooldownHours 24 and a last display 10 hours ago, the cooldown ends 14 hours from
        // now, so the announcement is excluded; at exactly 24 hours it is eligible again. A
        // missing LastShownAtUtc means no cooldown applies.
        return !(announcement.CooldownHours > 0
                 && receipt.LastShownAtUtc.HasValue
                 && receipt.LastShownAtUtc.Value
                     .AddHours(announcement.CooldownHours)
                 > context.NowUtc);
    }

    /// <summary>
    /// Looks up the receipt by announcement id; a null announcement gets none and is then rejected
    /// by IsEligible.
    /// </summary>
    private static AnnouncementReceipt? FindReceipt(
        Announcement announcement,
        IReadOnlyDictionary<long, AnnouncementReceipt> receiptsById)
        => announcement is not null
            && receiptsById.TryGetValue(announcement.Id, out var receipt)
            ? receipt
            : null;

    /// <summary>
    /// Both bounds are inclusive. A bound that fails to parse makes the whole check false, so the
    /// announcement is excluded rather than the bound ignored.
    /// </summary>
    private static bool MatchesVersionRange(Announcement announcement, Version appVersion)
    {
        ArgumentNullException.ThrowIfNull(appVersion);
        return TryParseOptionalVersion(announcement.MinAppVersion, out var minimum)
            && TryParseOptionalVersion(announcement.MaxAppVersion, out var maximum)
            && NormalizeVersion(appVersion) is var normalizedVersion
            && (minimum is null || normalizedVersion.CompareTo(minimum) >= 0)
            && (maximum is null || normalizedVersion.CompareTo(maximum) <= 0);
    }

    /// <summary>
    /// A blank value means no bound and still succeeds, with a null version. Only one to four
    /// dot-separated, all-digit parts are accepted, so 'v2.5-beta' reads as 2.5 while '2.x',
    /// '1.2.3.4.5' and '+1' fail.
    /// </summary>
    private static bool TryParseOptionalVersion(string? value, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var candidate = value.Trim();
        if (candidate.StartsWith('v') || candidate.StartsWith('V'))
        {
            candidate = candidate[1..];
        }

        // Release strings can carry SemVer pre-release data; this comparison intentionally ignores that suffix.
        var semVerSuffixIndex = candidate.IndexOfAny(['-', '+']);
        if (semVerSuffixIndex >= 0)
        {
            candidate = candidate[..semVerSuffixIndex];
        }

        var parts = candidate.Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        Span<int> components = stackalloc int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            // The digit check rejects the signs and spaces that int.TryParse would otherwise
            // accept, and TryParse still rejects parts too large for an int.
            if (parts[index].Length is 0
                || parts[index].Any(character => !char.IsAsciiDigit(character))
                || !int.TryParse(parts[index], out components[index]))
            {
                return false;
            }
        }

        version = new Version(
            components[0],
            components[1],
            components[2],
            components[3]);
        return true;
    }

    private static Version NormalizeVersion(Version version)
        => new(
            Math.Max(version.Major, 0),
            Math.Max(version.Minor, 0),
            Math.Max(version.Build, 0),
            Math.Max(version.Revision, 0));

    /// <summary>
    /// A blank audience, the All constant or '*' targets everyone; otherwise the audience must
    /// equal the edition, ignoring case.
    /// </summary>
    private static bool MatchesAudience(string audience, string edition)
        => string.IsNullOrWhiteSpace(audience)
            || string.Equals(audience, AnnouncementAudiences.All, StringComparison.OrdinalIgnoreCase)
            || string.Equals(audience, "*", StringComparison.Ordinal)
            || string.Equals(audience, edition, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null list, or one holding only blank entries, places no restriction; entries are trimmed,
    /// and '*', 'all' or the actual value match, ignoring case.
    /// </summary>
    private static bool MatchesValue(
        IEnumerable<string>? acceptedValues,
        string actualValue)
    {
        if (acceptedValues is null)
        {
            return true;
        }

        var accepted = acceptedValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();
        return accepted.Length is 0
            || accepted.Any(value =>
                string.Equals(value, "*", StringComparison.Ordinal)
                || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, actualValue, StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesLocale(
        IEnumerable<string>? acceptedLocales,
        string actualLocale)
    {
        if (acceptedLocales is null)
        {
            return true;
        }

        var accepted = acceptedLocales
            .Where(locale => !string.IsNullOrWhiteSpace(locale))
            .Select(NormalizeLocale)
            .ToArray();
        if (accepted.Length is 0)
        {
            return true;
        }

        // An accepted 'pt' matches 'pt_BR' through its language part 'pt', while 'pt-PT' does not
        // match 'pt-BR', and 'pt-BR' does not match a bare 'pt'.
        var normalizedActual = NormalizeLocale(actualLocale);
        var actualLanguage = GetLanguage(normalizedActual);
        return accepted.Any(locale =>
            locale == "*"
            || string.Equals(locale, "all", StringComparison.OrdinalIgnoreCase)
            || string.Equals(locale, normalizedActual, StringComparison.OrdinalIgnoreCase)
            || locale.IndexOf('-') < 0
            && string.Equals(locale, actualLanguage, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Underscores become hyphens, so 'en_US' and 'en-US' compare equal; null becomes an empty
    /// string.
    /// </summary>
    private static string NormalizeLocale(string locale)
        => (locale ?? string.Empty).Trim().Replace('_', '-');

    /// <summary>
    /// Returns the text before the first hyphen, or the whole tag when it has none.
    /// </summary>
    private static string GetLanguage(string locale)
    {
        var separatorIndex = locale.IndexOf('-');
        return separatorIndex >= 0
            ? locale[..separatorIndex]
            : locale;
    }
}
