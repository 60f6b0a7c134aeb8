/*
 * Names the columns whose values are shown as the top and bottom labels of each gallery item.
 */
namespace BadgeMaker.Configuration
{
	public class GalleryViewConfiguration
	{
		public GalleryViewConfiguration(ColumnConfiguration topLabel, ColumnConfiguration bottomLabel)
		{
			TopLabelColumn = topLabel;
			BottomLabelColumn = bottomLabel;
		}

		public ColumnConfiguration TopLabelColumn { get; private set; }
		public ColumnConfiguration BottomLabelColumn { get; private set; }
	}
}
