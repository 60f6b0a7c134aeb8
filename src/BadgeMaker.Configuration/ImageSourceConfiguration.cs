namespace BadgeMaker.Configuration
{
	public class ImageSourceConfiguration
	{
		/// <summary>
		/// The longer side, in pixels, of an ID-1 card (3.375 in) at 300 DPI.
		/// </summary>
		public const int MaxImageSize300DPI = 1013;

		public ImageSourceConfiguration(long id, BiometricImageType imageType, ImageFormat imageFormat, int maximumImageSize, ColumnConfiguration column, ImageSourceType sourceType, ImageSourcePermissions permissions, string urlPrefix, string urlPostfix)
		{
			ID = id;
			ImageType = imageType;
			ImageFormat = imageFormat;
			MaxImageSize = maximumImageSize;
			Column = column;
			SourceType = sourceType;
			Permissions = permissions;
			UrlPrefix = urlPrefix;
			UrlPostfix = urlPostfix;
		}

		public long ID { get; internal set; }
		public BiometricImageType ImageType { get; }
		public ImageFormat ImageFormat { get; }
		public int MaxImageSize { get; }

		/// <summary>
		/// The column holding the image ID or file name; null means the local person table's photo_id or signature_id.
		/// </summary>
		public ColumnConfiguration Column { get; }

		public ImageSourceType SourceType { get; }
		public ImageSourcePermissions Permissions { get; }

		/// <summary>
		/// The folder (Path) or base URL (Url) that precedes the file name.
		/// </summary>
		public string UrlPrefix { get; }

		/// <summary>
		/// The suffix that follows the file name.
		/// </summary>
		public string UrlPostfix { get; }
	}
}
