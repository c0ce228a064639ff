/*
 * A DataGrid subclass that adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace myCollections.Controls
{
	public class MyCollectionsDatagrid : DataGrid
	{
		public MyCollectionsDatagrid()
		{
		}
	}
}
