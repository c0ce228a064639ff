/*
 * A WPF popup control that shows an announcement's title, body, optional image and action buttons,
 * and turns the button click handlers into bubbling routed events. The body is rebuilt as a
 * FlowDocument when Message, BodyFormat or BodyMarkdown changes. A "markdown-v1" body that parses
 * becomes headings, paragraphs and nested lists; anything else shows Message as one plain
 * paragraph. While the control is visible, content changes queue a screen reader live-region
 * announcement, and PrepareForDisplay defers the announcement and the initial focus until the
 * dispatcher is idle. An image URL is loaded only when AnnouncementLinkPolicy accepts it, and the
 * image is collapsed whenever loading fails.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using myCollections.Core.Announcements;
using myCollections.UserControls.NaM;

namespace myCollections.UserControls.Common
{
    public partial class UcAnnouncementPopup
    {
        /// <summary>
        /// HasCta is read-only from outside: only OnCtaTextChanged sets it, through this key, so
        /// XAML can bind to HasCta but cannot assign it.
        /// </summary>
        private static readonly DependencyPropertyKey HasCtaPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(HasCta),
            typeof(bool),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(false));

        public static readonly DependencyProperty CanRemindLaterProperty = DependencyProperty.Register(
            nameof(CanRemindLater),
            typeof(bool),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(true));

        /// <summary>
        /// BodyFormat and BodyMarkdown share OnAnnouncementBodyChanged, so changing either one
        /// rebuilds the body document and queues an announcement.
        /// </summary>
        public static readonly DependencyProperty BodyFormatProperty = DependencyProperty.Register(
            nameof(BodyFormat),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnAnnouncementBodyChanged));

        public static readonly DependencyProperty BodyMarkdownProperty = DependencyProperty.Register(
            nameof(BodyMarkdown),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnAnnouncementBodyChanged));

        /// <summary>
        /// The change callback keeps HasCta in step with this text.
        /// </summary>
        public static readonly DependencyProperty CtaTextProperty = DependencyProperty.Register(
            nameof(CtaText),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnCtaTextChanged));

        public static readonly DependencyProperty HasCtaProperty = HasCtaPropertyKey.DependencyProperty;

        public static readonly DependencyProperty IsDismissibleProperty = DependencyProperty.Register(
            nameof(IsDismissible),
            typeof(bool),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(true));

        public static readonly DependencyProperty IsPromotionProperty = DependencyProperty.Register(
            nameof(IsPromotion),
            typeof(bool),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(false));

        public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register(
            nameof(ImageUrl),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnImageUrlChanged));

        /// <summary>
        /// Off suppresses both the queued announcements and the one made by PrepareForDisplay; the
        /// default is Polite.
        /// </summary>
        public static readonly DependencyProperty LiveSettingProperty = DependencyProperty.Register(
            nameof(LiveSetting),
            typeof(AutomationLiveSetting),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(AutomationLiveSetting.Polite));

        /// <summary>
        /// Message and Title share one callback, but only a Message change rebuilds the body,
        /// because the fallback document is built from Message.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnAnnouncementContentChanged));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(UcAnnouncementPopup),
            new PropertyMetadata(null, OnAnnouncementContentChanged));

        /// <summary>
        /// These events bubble, so a host higher in the element tree can handle all three actions;
        /// the event args carry this popup as the source.
        /// </summary>
        public static readonly RoutedEvent CtaRequestedEvent = EventManager.RegisterRoutedEvent(
            nameof(CtaRequested),
            RoutingStrategy.Bubble,
            typeof(AnnouncementActionRequestedEventHandler),
            typeof(UcAnnouncementPopup));

        public static readonly RoutedEvent DismissRequestedEvent = EventManager.RegisterRoutedEvent(
            nameof(DismissRequested),
            RoutingStrategy.Bubble,
            typeof(AnnouncementActionRequestedEventHandler),
            typeof(UcAnnouncementPopup));

        public static readonly RoutedEvent RemindLaterRequestedEvent = EventManager.RegisterRoutedEvent(
            nameof(RemindLaterRequested),
            RoutingStrategy.Bubble,
            typeof(AnnouncementActionRequestedEventHandler),
            typeof(UcAnnouncementPopup));

        public UcAnnouncementPopup()
        {
            InitializeComponent();
            // Property callbacks that run before the body viewer exists return early from
            // UpdateBodyDocument, so this call gives the viewer its first document. With nothing
            // set yet, that is the fallback document with an empty paragraph.
            UpdateBodyDocument();
        }

        public event AnnouncementActionRequestedEventHandler CtaRequested
        {
            add => AddHandler(CtaRequestedEvent, value);
            remove => RemoveHandler(CtaRequestedEvent, value);
        }

        public event AnnouncementActionRequestedEventHandler DismissRequested
        {
            add => AddHandler(DismissRequestedEvent, value);
            remove => RemoveHandler(DismissRequestedEvent, value);
        }

        public event AnnouncementActionRequestedEventHandler RemindLaterRequested
        {
            add => AddHandler(RemindLaterRequestedEvent, value);
            remove => RemoveHandler(RemindLaterRequestedEvent, value);
        }

        public bool CanRemindLater
        {
            get => (bool)GetValue(CanRemindLaterProperty);
            set => SetValue(CanRemindLaterProperty, value);
        }

        public string BodyFormat
        {
            get => (string)GetValue(BodyFormatProperty);
            set => SetValue(BodyFormatProperty, value);
        }

        public string BodyMarkdown
        {
            get => (string)GetValue(BodyMarkdownProperty);
            set => SetValue(BodyMarkdownProperty, value);
        }

        public string CtaText
        {
            get => (string)GetValue(CtaTextProperty);
            set => SetValue(CtaTextProperty, value);
        }

        public bool HasCta => (bool)GetValue(HasCtaProperty);

        public bool IsDismissible
        {
            get => (bool)GetValue(IsDismissibleProperty);
            set => SetValue(IsDismissibleProperty, value);
        }

        public bool IsPromotion
        {
            get => (bool)GetValue(IsPromotionProperty);
            set => SetValue(IsPromotionProperty, value);
        }

        public string ImageUrl
        {
            get => (string)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        public AutomationLiveSetting LiveSetting
        {
            get => (AutomationLiveSetting)GetValue(LiveSettingProperty);
            set => SetValue(LiveSettingProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public void PrepareForDisplay()
        {
            // ContextIdle is below the layout and render priorities, so the announcement and the
            // focus change run after pending layout of the newly shown popup, when its buttons can
            // accept focus.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(() =>
            {
                AnnounceForAccessibility();
                FocusDefaultAction();
            }));
        }

        private static void OnAnnouncementContentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var popup = (UcAnnouncementPopup)dependencyObject;
            // A Title change only queues an announcement, because the title is not part of the
            // body document.
            if (e.Property == MessageProperty)
                popup.UpdateBodyDocument();

            popup.QueueAccessibilityAnnouncement();
        }

        private static void OnAnnouncementBodyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var popup = (UcAnnouncementPopup)dependencyObject;
            popup.UpdateBodyDocument();
            popup.QueueAccessibilityAnnouncement();
        }

        private static void OnCtaTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var popup = (UcAnnouncementPopup)dependencyObject;
            // Whitespace-only text counts as no call to action: setting CtaText to "  " gives
            // HasCta false, and so does null.
            popup.SetValue(HasCtaPropertyKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
        }

        private static void OnImageUrlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var popup = (UcAnnouncementPopup)dependencyObject;
            // A null or non-string value reaches LoadAnnouncementImage as null, which clears the
            // image.
            popup.LoadAnnouncementImage(e.NewValue as string);
        }

        private void AnnounceForAccessibility()
        {
            if (LiveSetting == AutomationLiveSetting.Off)
                return;

            // An existing peer is reused if there is one; otherwise a new peer is created for this
            // element. The null-conditional call covers the case where neither yields a peer.
            var automationPeer = UIElementAutomationPeer.FromElement(this)
                                 ?? UIElementAutomationPeer.CreatePeerForElement(this);
            automationPeer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private void CtaButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseAction(CtaRequestedEvent);
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseAction(DismissRequestedEvent);
        }

        private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseAction(RemindLaterRequestedEvent);
        }

        private void AnnouncementImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // A download or decode failure after Source was set hides the image instead of leaving
            // an empty area in the layout.
            AnnouncementImage.Source = null;
            AnnouncementImage.Visibility = Visibility.Collapsed;
        }

        private void FocusDefaultAction()
        {
            // Focus goes to the call-to-action button if it is shown and accepts focus, then to
            // the remind-later button, and otherwise to the popup itself. Focus returns false when
            // an element cannot take focus, for example when it is hidden or disabled.
            if (HasCta && CtaButton.Focus())
                return;

            if (RemindLaterButton.Focus())
                return;

            Focus();
        }

        private void QueueAccessibilityAnnouncement()
        {
            // Changes made while the popup is hidden, such as setup before display, are not
            // announced; PrepareForDisplay makes the announcement once the popup is shown. Each
            // change queues its own announcement at Background priority, and nothing merges them.
            if (!IsVisible || LiveSetting == AutomationLiveSetting.Off)
                return;

            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(AnnounceForAccessibility));
        }

        /// <summary>
        /// Appends a Run for each text inline and a LineBreak for each line-break inline, and
        /// ignores any other inline kind. With trimming on, leading whitespace is stripped until
        /// the first non-empty run. For example, the inlines " " and " item" give an empty first
        /// piece, which is dropped, and then the run "item".
        /// </summary>
        private static void AddInlines(
            Paragraph paragraph,
            IReadOnlyList<AnnouncementMarkdownInline> inlines,
            bool trimLeadingWhitespace = false)
        {
            var shouldTrimLeadingWhitespace = trimLeadingWhitespace;
            foreach (var inline in inlines)
            {
                if (inline is AnnouncementMarkdownLineBreak)
                {
                    paragraph.Inlines.Add(new LineBreak());
                    continue;
                }

                if (inline is not AnnouncementMarkdownText text)
                    continue;

                // A line break does not reset the trim flag, so trimming carries on across breaks
                // until real text appears.
                var value = shouldTrimLeadingWhitespace ? text.Value.TrimStart() : text.Value;
                if (value.Length == 0)
                    continue;

                shouldTrimLeadingWhitespace = false;
                var run = new Run(value);
                if (text.Bold)
                    run.FontWeight = FontWeights.Bold;
                if (text.Italic)
                    run.FontStyle = FontStyles.Italic;
                paragraph.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Headings get a size by level (1 is 20, 2 is 18, any other level is 16) and a line height
        /// 5 above the size, so a level 2 heading has a line height of 23. The lead styling applies
        /// only to a non-heading block.
        /// </summary>
        private static Paragraph CreateBodyParagraph(AnnouncementMarkdownBlock block, bool isLead)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 10),
                TextAlignment = TextAlignment.Left
            };

            if (block is AnnouncementMarkdownHeading heading)
            {
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.FontSize = heading.Level switch
                {
                    1 => 20,
                    2 => 18,
                    _ => 16
                };
                paragraph.LineHeight = paragraph.FontSize + 5;
                paragraph.Margin = new Thickness(0, 2, 0, 8);
                // KeepWithNext keeps a heading in the same page or column as the block that
                // follows it.
                paragraph.KeepWithNext = true;
            }
            else if (isLead)
            {
                paragraph.FontSize = 15.5;
                paragraph.LineHeight = 24;
                paragraph.Margin = new Thickness(0, 0, 0, 16);
            }

            AddInlines(paragraph, block.Inlines);
            return paragraph;
        }

        /// <summary>
        /// Starting at blockIndex, which must point at a list item or the cast throws, this
        /// consumes consecutive items at the first item's indentation and kind, and leaves
        /// blockIndex just past them. It stops at a shallower item, at a same-level item of another
        /// kind, or at a non-list block. Example for levels 0,0,1,1,0: the outer list takes items 0
        /// and 1, a recursive call at index 2 takes items 2 and 3 and returns at 4, and the outer
        /// list then adds item 4.
        /// </summary>
        private static List CreateDocumentList(
            IReadOnlyList<AnnouncementMarkdownBlock> blocks,
            ref int blockIndex)
        {
            var firstItem = (AnnouncementMarkdownListItem)blocks[blockIndex];
            var indentationLevel = firstItem.IndentationLevel;
            var listKind = firstItem.Kind;
            var list = new List
            {
                MarkerStyle = listKind == AnnouncementMarkdownListKind.Ordered
                    ? TextMarkerStyle.Decimal
                    : TextMarkerStyle.Disc,
                StartIndex = 1,
                MarkerOffset = 8,
                Margin = new Thickness(indentationLevel == 0 ? 20 : 18, 2, 0, 8),
                Padding = new Thickness(0)
            };

            ListItem? currentListItem = null;
            while (blockIndex < blocks.Count
                   && blocks[blockIndex] is AnnouncementMarkdownListItem listItem)
            {
                if (listItem.IndentationLevel < indentationLevel)
                    break;

                // A switch between bullets and numbers at the same level ends this list. The
                // caller then starts a new list at that item: the document loop at the top level,
                // or another nested list under the same parent item.
                if (listItem.IndentationLevel == indentationLevel && listItem.Kind != listKind)
                    break;

                if (listItem.IndentationLevel > indentationLevel)
                {
                    if (currentListItem is null)
                        break;

                    // The recursive call builds the deeper run of items and advances blockIndex
                    // past it; the nested list is attached to the last item added at this level.
                    currentListItem.Blocks.Add(CreateDocumentList(blocks, ref blockIndex));
                    continue;
                }

                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    TextAlignment = TextAlignment.Left
                };
                AddInlines(paragraph, listItem.Inlines, trimLeadingWhitespace: true);
                currentListItem = new ListItem(paragraph)
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };
                list.ListItems.Add(currentListItem);
                blockIndex++;
            }

            return list;
        }

        private FlowDocument CreateBodyDocument(AnnouncementMarkdownDocument document)
        {
            var flowDocument = CreateEmptyBodyDocument();
            // blockIndex advances either inside CreateDocumentList or through the increment below,
            // so every block is consumed exactly once.
            for (var blockIndex = 0; blockIndex < document.Blocks.Count;)
            {
                var block = document.Blocks[blockIndex];
                if (block is AnnouncementMarkdownListItem)
                {
                    flowDocument.Blocks.Add(CreateDocumentList(document.Blocks, ref blockIndex));
                    continue;
                }

                // Only block 0 is styled as the lead, so a document that opens with a list or a
                // heading has no lead paragraph.
                flowDocument.Blocks.Add(CreateBodyParagraph(block, blockIndex == 0));
                blockIndex++;
            }

            return flowDocument;
        }

        private static FlowDocument CreateEmptyBodyDocument()
        {
            var document = new FlowDocument
            {
                FontSize = 14,
                LineHeight = 22,
                TextAlignment = TextAlignment.Left,
                ColumnWidth = double.NaN,
                PagePadding = new Thickness(0)
            };
            // Resource references make the font and foreground follow the theme resources, so
            // theme changes apply without rebuilding the document.
            document.SetResourceReference(TextElement.FontFamilyProperty, "MahApps.Fonts.Family.Control");
            document.SetResourceReference(TextElement.ForegroundProperty, "MahApps.Brushes.Dialog.Foreground");
            return document;
        }

        private FlowDocument CreateFallbackBodyDocument()
        {
            var flowDocument = CreateEmptyBodyDocument();
            // A null Message produces an empty paragraph rather than no document.
            flowDocument.Blocks.Add(new Paragraph(new Run(Message ?? string.Empty))
            {
                Margin = new Thickness(0)
            });
            return flowDocument;
        }

        private void UpdateBodyDocument()
        {
            if (AnnouncementBodyViewer == null)
                return;

            // The format must match exactly and case-sensitively. A blank body, a different format
            // or a failed parse all fall back to the plain Message paragraph.
            if (string.Equals(BodyFormat, "markdown-v1", System.StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(BodyMarkdown)
                && AnnouncementMarkdownCodec.TryParse(BodyMarkdown, out var document))
            {
                AnnouncementBodyViewer.Document = CreateBodyDocument(document);
                return;
            }

            AnnouncementBodyViewer.Document = CreateFallbackBodyDocument();
        }

        private void LoadAnnouncementImage(string? imageUrl)
        {
            // The image is cleared first, so a rejected or failing URL never leaves the previous
            // announcement's image on screen.
            AnnouncementImage.Source = null;
            AnnouncementImage.Visibility = Visibility.Collapsed;

            if (!AnnouncementLinkPolicy.IsSafeHttpsUrl(imageUrl))
                return;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.Default;
                // Decoding at 1120 pixels wide keeps the aspect ratio, because no height is set,
                // and caps memory use for large source images.
                bitmap.DecodePixelWidth = 1120;
                // The null-forgiving operator relies on IsSafeHttpsUrl having accepted the value.
                // A malformed string throws here and is handled by the catch below.
                bitmap.UriSource = new System.Uri(imageUrl!, System.UriKind.Absolute);
                bitmap.EndInit();
                AnnouncementImage.Source = bitmap;
                AnnouncementImage.Visibility = Visibility.Visible;
            }
            catch (System.Exception)
            {
                AnnouncementImage.Source = null;
                AnnouncementImage.Visibility = Visibility.Collapsed;
            }
        }

        private void RaiseAction(RoutedEvent routedEvent)
        {
            RaiseEvent(new AnnouncementActionRequestedEventArgs(routedEvent, this));
        }

        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Marking Delete handled in this preview handler stops the key from reaching any
                // element inside the popup.
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape is treated as remind later, not as dismiss.
                RaiseAction(RemindLaterRequestedEvent);
                e.Handled = true;
            }
        }
    }
}
