using System.Collections.Specialized;
using SStuff.FlowControls;

namespace myCollections.Controls
{
	/// <summary>
	/// FlowItemsControl2D with guards against SStuff selection races when the
	/// items source changes before the selection vertices are rebuilt.
	/// </summary>
	public class SafeFlowItemsControl2D : FlowItemsControl2D
	{
		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			// Base HandleItemsChanged runs before OnItemsChanged, so the selection index
			// must be compatible with the upcoming Items count before dispatching.
			PrepareSelectionForBaseItemsChanged();

			try
			{
				base.OnItemsChanged(e);
			}
			catch (ArgumentOutOfRangeException ex) when (ex.ParamName == "index")
			{
				// Only index-range errors from the base are absorbed. The selection is reset and
				// layout is requested again.
				ResetSelection();
				InvalidateMeasure();
			}

			// Always runs, leaving the index in range, or at -1 with no item when the list is
			// empty.
			ResetSelection();
		}

		private void PrepareSelectionForBaseItemsChanged()
		{
			var itemCount = Items.Count;

			if (SelectedIndex < 0 && itemCount > 0)
			{
				SelectedIndex = 0;
				return;
			}

			if (itemCount > 0 && SelectedIndex >= itemCount)
				SelectedIndex = itemCount - 1;
		}

		private void ResetSelection()
		{
			if (Items.Count == 0)
			{
				SelectedItem = null;
				SelectedIndex = -1;
				return;
			}

			if (SelectedIndex < 0 || SelectedIndex >= Items.Count)
				SelectedIndex = 0;
		}
	}
}
