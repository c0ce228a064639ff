/*
 * Holds an init-only record of announcement state: a cursor, the time of the last check, the
 * announcements still pending, and the receipts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using myCollections.Core.Announcements;

namespace myCollections.Data.Announcements;

public sealed class AnnouncementStateSnapshot
{
    public long Cursor { get; init; }
    public DateTimeOffset? LastCheckedAtUtc { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a snapshot built without them has no null lists.
    /// </summary>
    public IReadOnlyList<Announcement> PendingAnnouncements { get; init; } = Array.Empty<Announcement>();
    public IReadOnlyList<AnnouncementReceipt> Receipts { get; init; } = Array.Empty<AnnouncementReceipt>();
}
