/*
 * Describes the detail view layout: up to four header columns, then tabs that each hold left and
 * right column lists. Each column carries a row height of at least one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class DetailViewConfiguration
	{
		public DetailViewConfiguration(IEnumerable<ColumnConfiguration> topLabels, IEnumerable<DetailViewTabConfiguration> tabs)
		{
			// Six labels keep the first four, and two labels give an array of length two. Only a
			// null list yields four null entries.
			HeaderColumns = topLabels != null ? topLabels.Take(4).ToArray() : new ColumnConfiguration[4];
			Tabs = tabs != null ? tabs.ToList() : new List<DetailViewTabConfiguration>();
		}

		public ColumnConfiguration[] HeaderColumns { get; private set; }
		public List<DetailViewTabConfiguration> Tabs { get; private set; }
	}

	public class DetailViewTabConfiguration
	{
		public DetailViewTabConfiguration(string header, IEnumerable<DetailViewColumnConfiguration> left, IEnumerable<DetailViewColumnConfiguration> right)
		{
			Header = header;
			LeftColumns = left != null ? left.ToArray() : new DetailViewColumnConfiguration[0];
			RightColumns = right != null ? right.ToArray() : new DetailViewColumnConfiguration[0];
		}

		public string Header { get; private set; }
		public DetailViewColumnConfiguration[] LeftColumns { get; private set; }
		public DetailViewColumnConfiguration[] RightColumns { get; private set; }
	}

	public class DetailViewColumnConfiguration
	{
		public DetailViewColumnConfiguration(ColumnConfiguration column, int size)
		{
			Column = column;
			// A size of 0 or below, e.g. -3, becomes 1.
			RowHeight = Math.Max(1, size);
		}

		public ColumnConfiguration Column { get; private set; }
		public int RowHeight { get; private set; }
	}
}
