/*
 * Keeps announcement state in one JSON file: a cursor, the last check time, a pending list and one
 * receipt per announcement. Every public operation takes a semaphore shared per file path, loads
 * and validates the whole file, applies its change, and writes it back through a temporary file
 * before releasing the semaphore. MergePageAsync replaces the pending list with a deduplicated,
 * newest-first copy of a snapshot page and advances the cursor. The Record methods update or
 * create a single receipt, and GetSnapshotAsync hands out array copies of the loaded lists.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using myCollections.Core.Announcements;

namespace myCollections.Data.Announcements;

/// <summary>Durable local announcement cursor, pending queue, and receipt history.</summary>
public sealed class LocalAnnouncementStateStore : IAnnouncementStateStore
{
	/// <summary>
	/// A file with a higher version is rejected on load, and a lower one is accepted and rewritten
	/// at this version on the next save.
	/// </summary>
	private const int CurrentSchemaVersion = 1;
	/// <summary>
	/// Caps the pending list after deduplication, so only the 500 highest ids are kept.
	/// </summary>
	private const int MaxPendingAnnouncements = 500;
	private const string StateFileName = "announcements-state.json";
	/// <summary>
	/// Static and keyed by full path, ignoring case, so every store in this process that points at
	/// the same file waits on the same semaphore.
	/// </summary>
	private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);
	private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = true,
		WriteIndented = true
	};
	private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
	private readonly string _filePath;
	private readonly SemaphoreSlim _fileGate;

	/// <summary>Initializes a store under the current user's local application data folder.</summary>
	public LocalAnnouncementStateStore()
		: this(GetDefaultFilePath())
	{
	}

	/// <summary>Initializes a store using an explicit file path.</summary>
	public LocalAnnouncementStateStore(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
			throw new ArgumentException("A state file path is required.", nameof(filePath));

		// Resolving to a full path first makes relative and absolute spellings of one file share a
		// single gate entry.
		_filePath = Path.GetFullPath(filePath);
		_fileGate = FileGates.GetOrAdd(_filePath, _ => new SemaphoreSlim(1, 1));
	}

	/// <summary>The resolved local state file path.</summary>
	public string FilePath => _filePath;

	/// <inheritdoc />
	public async Task<AnnouncementStateSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
	{
		await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
			return CreateSnapshot(document);
		}
		finally
		{
			_fileGate.Release();
		}
	}

	/// <inheritdoc />
	public async Task MergePageAsync(AnnouncementPage page, DateTimeOffset receivedAtUtc, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(page);
		// No mode and no items is the client's "nothing new" page (204, 304, empty body): the pending list stays.
		if (page.Mode == null && page.Items == null)
			return;
		// Any other mode, including a null mode that comes with items, throws before the file is
		// read.
		if (!string.Equals(page.Mode, "snapshot", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Only full announcement snapshots are supported.");

		await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
			// The cursor may stay equal or grow; a smaller one throws and the file is left
			// unchanged.
			if (page.Cursor < document.Cursor)
				throw new InvalidDataException("The announcement cursor cannot move backwards.");

			var receivedItems = page.Items ?? Array.Empty<Announcement>();
			// The pending list is replaced, not merged: null entries and ids at or below zero are
			// dropped, the last copy of a repeated id wins, and the rest is sorted by id
			// descending and capped. For ids 3, 0, 5, 3 the result is 5 followed by the second 3.
			document.PendingAnnouncements = receivedItems
				.Where(announcement => announcement is { Id: > 0 })
				.GroupBy(announcement => announcement.Id)
				.Select(group => group.Last())
				.OrderByDescending(announcement => announcement.Id)
				.Take(MaxPendingAnnouncements)
				.ToList();
			document.Cursor = page.Cursor;
			// Times are stored in UTC, whatever offset the caller passed.
			document.LastCheckedAtUtc = receivedAtUtc.ToUniversalTime();
			await SaveDocumentAsync(document, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			_fileGate.Release();
		}
	}

	/// <inheritdoc />
	public Task RecordShownAsync(long announcementId, DateTimeOffset shownAtUtc, CancellationToken cancellationToken)
	{
		return UpdateReceiptAsync(announcementId, receipt =>
		{
			var normalizedShownAt = shownAtUtc.ToUniversalTime();
			// The first display sets FirstShownAtUtc once, and each later display only moves
			// LastShownAtUtc and the count.
			receipt.FirstShownAtUtc ??= normalizedShownAt;
			receipt.LastShownAtUtc = normalizedShownAt;
			// The count stops at int.MaxValue instead of wrapping to a negative value.
			if (receipt.DisplayCount < int.MaxValue)
				receipt.DisplayCount++;
		}, cancellationToken);
	}

	/// <inheritdoc />
	public Task RecordDismissedAsync(long announcementId, DateTimeOffset dismissedAtUtc, CancellationToken cancellationToken)
	{
		// A later dismissal overwrites the earlier time, and clicks work the same way.
		return UpdateReceiptAsync(announcementId,
			receipt => receipt.DismissedAtUtc = dismissedAtUtc.ToUniversalTime(), cancellationToken);
	}

	/// <inheritdoc />
	public Task RecordClickedAsync(long announcementId, DateTimeOffset clickedAtUtc, CancellationToken cancellationToken)
	{
		return UpdateReceiptAsync(announcementId,
			receipt => receipt.ClickedAtUtc = clickedAtUtc.ToUniversalTime(), cancellationToken);
	}

	/// <summary>
	/// The ID must be positive. Under the gate the receipt is found or appended, the callback
	/// changes it in place, and the whole document is saved.
	/// </summary>
	private async Task UpdateReceiptAsync(long announcementId, Action<AnnouncementReceipt> update,
		CancellationToken cancellationToken)
	{
		if (announcementId <= 0)
			throw new ArgumentOutOfRangeException(nameof(announcementId));
		ArgumentNullException.ThrowIfNull(update);

		await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
			// LoadDocumentAsync has already collapsed duplicate ids, so at most one receipt can
			// match.
			var receipt = document.Receipts.LastOrDefault(item => item.AnnouncementId == announcementId);
			if (receipt == null)
			{
				receipt = new AnnouncementReceipt { AnnouncementId = announcementId };
				document.Receipts.Add(receipt);
			}

			update(receipt);
			await SaveDocumentAsync(document, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			_fileGate.Release();
		}
	}

	/// <summary>
	/// A missing or blank file loads as a default document with cursor 0 and empty lists, so first
	/// use needs no setup.
	/// </summary>
	private async Task<StateDocument> LoadDocumentAsync(CancellationToken cancellationToken)
	{
		if (!File.Exists(_filePath))
			return new StateDocument();

		var json = await File.ReadAllTextAsync(_filePath, Utf8WithoutBom, cancellationToken).ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(json))
			return new StateDocument();

		StateDocument? document;
		try
		{
			document = JsonSerializer.Deserialize<StateDocument>(json, SerializerOptions);
		}
		catch (JsonException exception)
		{
			// A parse failure surfaces as InvalidDataException, and the file on disk is left as it
			// is.
			throw new InvalidDataException("The local announcement state is not valid JSON.", exception);
		}

		if (document == null)
			throw new InvalidDataException("The local announcement state is empty.");
		if (document.SchemaVersion > CurrentSchemaVersion)
			throw new InvalidDataException("The local announcement state was created by a newer application version.");
		if (document.Cursor < 0)
			throw new InvalidDataException("The local announcement cursor is invalid.");

		// Null lists from the JSON become empty ones. Receipts are cleaned like pending items:
		// null or non-positive ids are dropped, the last duplicate is kept, and ids stay in the
		// order they first appear.
		document.SchemaVersion = CurrentSchemaVersion;
		document.PendingAnnouncements ??= new List<Announcement>();
		document.Receipts ??= new List<AnnouncementReceipt>();
		document.Receipts = document.Receipts
			.Where(receipt => receipt is { AnnouncementId: > 0 })
			.GroupBy(receipt => receipt.AnnouncementId)
			.Select(group => group.Last())
			.ToList();
		return document;
	}

	private async Task SaveDocumentAsync(StateDocument document, CancellationToken cancellationToken)
	{
		// A root path has no directory part and throws before anything is written.
		var directoryPath = Path.GetDirectoryName(_filePath);
		if (string.IsNullOrWhiteSpace(directoryPath))
			throw new InvalidOperationException("The local announcement state directory is invalid.");

		Directory.CreateDirectory(directoryPath);
		document.SchemaVersion = CurrentSchemaVersion;
		var json = JsonSerializer.Serialize(document, SerializerOptions);
		// A random GUID in the name keeps concurrent writes from sharing a temporary file, and the
		// file stays in the target's folder.
		var temporaryPath = Path.Combine(directoryPath, Path.GetFileName(_filePath) + '.' + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			await File.WriteAllTextAsync(temporaryPath, json, Utf8WithoutBom, cancellationToken).ConfigureAwait(false);
			// The state file is replaced only after the new text is fully written, so a failed or
			// cancelled write leaves the old file in place.
			File.Move(temporaryPath, _filePath, overwrite: true);
		}
		finally
		{
			// After a successful move the temporary file is gone, so this only removes leftovers
			// from a failed write or move.
			if (File.Exists(temporaryPath))
				File.Delete(temporaryPath);
		}
	}

	/// <summary>
	/// ToArray gives callers arrays that are separate from the document's lists.
	/// </summary>
	private static AnnouncementStateSnapshot CreateSnapshot(StateDocument document)
	{
		return new AnnouncementStateSnapshot
		{
			Cursor = document.Cursor,
			LastCheckedAtUtc = document.LastCheckedAtUtc,
			PendingAnnouncements = document.PendingAnnouncements.ToArray(),
			Receipts = document.Receipts.ToArray()
		};
	}

	private static string GetDefaultFilePath()
	{
		var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		return Path.Combine(root, "myCollections", StateFileName);
	}

	/// <summary>
	/// The shape of the state file when it is serialized. Its defaults fill in any property the
	/// JSON leaves out.
	/// </summary>
	private sealed class StateDocument
	{
		public int SchemaVersion { get; set; } = CurrentSchemaVersion;

		public long Cursor { get; set; }

		public DateTimeOffset? LastCheckedAtUtc { get; set; }

		public List<Announcement> PendingAnnouncements { get; set; } = new();

		public List<AnnouncementReceipt> Receipts { get; set; } = new();
	}
}
