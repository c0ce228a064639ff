using System.Windows.Controls;

namespace myCollections.Controls
{
	/// <summary>
	/// Lógica de interacción para UcComboxBox.xaml
	/// </summary>
	public partial class UcComboxBox : UserControl
	{
		public UcComboxBox()
		{
			// Loads the XAML and connects the named Text and List elements.
			InitializeComponent();
		}
	}
}
