/*
 * Declares the handler signature for announcement action requests: a sender plus its event
 * arguments.
 */
using System.Windows.Automation.Peers;
using myCollections.UserControls.NaM;

namespace myCollections.UserControls.Common;

public delegate void AnnouncementActionRequestedEventHandler(object sender, AnnouncementActionRequestedEventArgs e);
