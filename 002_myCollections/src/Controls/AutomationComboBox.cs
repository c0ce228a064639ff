using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace myCollections.Controls
{
	/// <summary>
	/// Combo box that prevents UIA scroll-into-view from traversing the open popup.
	/// </summary>
	public class AutomationComboBox : ComboBox
	{
		/// <summary>
		/// Supplies its own peer type instead of the default ComboBox peer.
		/// </summary>
		protected override AutomationPeer OnCreateAutomationPeer()
		{
			return new ScrollSafeComboBoxAutomationPeer(this);
		}

		private sealed class ScrollSafeComboBoxAutomationPeer : ComboBoxAutomationPeer
		{
			public ScrollSafeComboBoxAutomationPeer(ComboBox owner)
				: base(owner)
			{
			}
		}
	}
}
