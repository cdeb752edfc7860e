using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// Sorts the rows of a ListView by the text of one column. Cells that both hold a date (the
	/// last-checked column) compare as dates, all others as text without regard to case.
	/// </summary>
	public class ListViewColumnSorter : IComparer
	{
		private int sortColumn = 0;
		private SortOrder order = SortOrder.None;
		private CaseInsensitiveComparer textComparer = new CaseInsensitiveComparer(CultureInfo.CurrentCulture);

		public ListViewColumnSorter()
		{
		}

		/// <summary>
		/// Index of the column whose text is compared.
		/// </summary>
		public int SortColumn
		{
			get { return sortColumn; }
			set { sortColumn = value; }
		}

		/// <summary>
		/// Ascending, Descending, or None to keep the rows as they are.
		/// </summary>
		public SortOrder Order
		{
			get { return order; }
			set { order = value; }
		}

		public int Compare(object x, object y)
		{
			if (order == SortOrder.None)
				return 0;

			string textX = CellText((ListViewItem) x);
			string textY = CellText((ListViewItem) y);

			int result;
			DateTime dateX, dateY;
			if (DateTime.TryParse(textX, out dateX) && DateTime.TryParse(textY, out dateY))
			{
				result = DateTime.Compare(dateX, dateY);
			}
			else
			{
				result = textComparer.Compare(textX, textY);
			}

			return (order == SortOrder.Descending) ? -result : result;
		}

		// A row with fewer cells than the sort column sorts as empty text.
		private string CellText(ListViewItem item)
		{
			if (sortColumn < item.SubItems.Count)
				return item.SubItems[sortColumn].Text;
			return "";
		}
	}
}
