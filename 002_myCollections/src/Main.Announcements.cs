/*
 * Fetches the announcements for this platform, channel, locale, edition and version, merges them
 * into the local state store, picks the next one and shows it in the popup.
 * ShowNextAnnouncementAsync sets _shownAnnouncement and wires the popup's three events. Each
 * handler first closes the popup through CloseAnnouncement, which hands back and clears that
 * field, then records the outcome in the store or with the client. Failures are logged and
 * otherwise swallowed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows;
using myCollections.BL.Providers;
using myCollections.Data.SqlLite;
using myCollections.Core.Announcements;
using myCollections.Data.Announcements;
using myCollections.UserControls.NaM;
using myCollections.Utils;

namespace myCollections
{
    /// <summary>
    /// The announcement shown at start: the client fetches, the store keeps and the selector picks;
    /// the window only shows it in AnnouncementPopup and records what the user does with it.
    /// </summary>
    public partial class Main
    {
        private const string AnnouncementPlatform = "windows";
        private const string AnnouncementChannel = "stable";

        private readonly IAnnouncementClient _announcementClient = new AnnouncementClient();
        private readonly IAnnouncementStateStore _announcementStore = new LocalAnnouncementStateStore();
        /// <summary>
        /// The announcement in the popup, or null once it is closed; the dismiss and call-to-action
        /// handlers act only while it is set.
        /// </summary>
        private Announcement _shownAnnouncement;

        private async Task ShowNextAnnouncementAsync()
        {
            try
            {
                var context = new AnnouncementContext
                {
                    NowUtc = DateTimeOffset.UtcNow,
                    Platform = AnnouncementPlatform,
                    Channel = AnnouncementChannel,
                    // The invariant culture has no name; the client needs one.
                    Locale = string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name) ? "en" : CultureInfo.CurrentUICulture.Name,
                    Edition = MySettings.IsProVersion ? AnnouncementAudiences.Pro : AnnouncementAudiences.Free,
                    AppVersion = Assembly.GetExecutingAssembly().GetName().Version,
                    PromotionalAnnouncementsEnabled = Properties.Settings.Default.ShowPromotions
                };

                // This first snapshot is read for its cursor, which goes to the client along with
                // the context.
                var snapshot = await _announcementStore.GetSnapshotAsync(CancellationToken.None);
                var page = await _announcementClient.GetAnnouncementsAsync(context, snapshot.Cursor, CancellationToken.None);
                await _announcementStore.MergePageAsync(page, context.NowUtc, CancellationToken.None);
                // Read again after the merge, so the selection sees the page just fetched together
                // with the receipts already stored.
                snapshot = await _announcementStore.GetSnapshotAsync(CancellationToken.None);
                var announcement = AnnouncementSelector.SelectNext(snapshot.PendingAnnouncements, context, snapshot.Receipts);
                if (announcement == null)
                    return;

                // Removing each handler before adding it keeps one subscription per event, even
                // when this method runs more than once.
                AnnouncementPopup.DismissRequested -= AnnouncementPopup_DismissRequested;
                AnnouncementPopup.DismissRequested += AnnouncementPopup_DismissRequested;
                AnnouncementPopup.CtaRequested -= AnnouncementPopup_CtaRequested;
                AnnouncementPopup.CtaRequested += AnnouncementPopup_CtaRequested;
                AnnouncementPopup.RemindLaterRequested -= AnnouncementPopup_RemindLaterRequested;
                AnnouncementPopup.RemindLaterRequested += AnnouncementPopup_RemindLaterRequested;

                // Set before the popup becomes visible, so a button pressed at once finds the
                // announcement.
                _shownAnnouncement = announcement;
                AnnouncementPopup.Title = announcement.Title;
                AnnouncementPopup.Message = announcement.Body;
                AnnouncementPopup.BodyFormat = announcement.BodyFormat;
                AnnouncementPopup.BodyMarkdown = announcement.Body;
                // No button for a link the policy would not open.
                AnnouncementPopup.CtaText = AnnouncementLinkPolicy.IsSafeHttpsUrl(announcement.CtaUrl) ? announcement.CtaText : null;
                AnnouncementPopup.ImageUrl = announcement.ImageUrl;
                AnnouncementPopup.IsDismissible = announcement.Dismissible;
                AnnouncementPopup.IsPromotion = announcement.Sponsored;
                AnnouncementPopup.Visibility = Visibility.Visible;
                AnnouncementPopup.PrepareForDisplay();
                // Recorded after display. If recording fails, the popup stays open and the failure
                // is only logged.
                await _announcementStore.RecordShownAsync(announcement.Id, DateTimeOffset.UtcNow, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // No message is shown to the user: an announcement that cannot be fetched or shown
                // simply does not appear.
                Util.LogException(ex, "Announcements");
            }
        }

        /// <summary>
        /// Hides the popup, clears _shownAnnouncement and returns what was shown. A second call
        /// returns null, which the handlers treat as nothing to do.
        /// </summary>
        private Announcement CloseAnnouncement()
        {
            AnnouncementPopup.Visibility = Visibility.Collapsed;
            var announcement = _shownAnnouncement;
            _shownAnnouncement = null;
            return announcement;
        }

        private async void AnnouncementPopup_DismissRequested(object sender, AnnouncementActionRequestedEventArgs e)
        {
            e.Handled = true;
            var announcement = CloseAnnouncement();
            if (announcement == null)
                return;

            try
            {
                // The local dismissal is stored before the read is reported to the client; if
                // storing throws, the client is not called.
                await _announcementStore.RecordDismissedAsync(announcement.Id, DateTimeOffset.UtcNow, CancellationToken.None);
                await _announcementClient.RecordReadAsync(announcement.Id, AnnouncementChannel, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, "Announcements");
            }
        }

        private async void AnnouncementPopup_CtaRequested(object sender, AnnouncementActionRequestedEventArgs e)
        {
            e.Handled = true;
            var announcement = CloseAnnouncement();
            // The URL is checked against the policy again here, as it was when the button text was
            // chosen; a link that fails only closes the popup.
            if (announcement == null || !AnnouncementLinkPolicy.IsSafeHttpsUrl(announcement.CtaUrl))
                return;

            try
            {
                // UseShellExecute opens the URL with the system's default handler. The click is
                // recorded only when Start did not throw.
                Process.Start(new ProcessStartInfo(announcement.CtaUrl) { UseShellExecute = true });
                await _announcementStore.RecordClickedAsync(announcement.Id, DateTimeOffset.UtcNow, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, "Announcements");
            }
        }

        private void AnnouncementPopup_RemindLaterRequested(object sender, AnnouncementActionRequestedEventArgs e)
        {
            // Only closes: the announcement's cooldown decides when it comes back.
            e.Handled = true;
            CloseAnnouncement();
        }
    }
}
