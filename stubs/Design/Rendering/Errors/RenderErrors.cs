// Stand-in for the maker's render errors (Design.Rendering.Errors): what a failing callback throws and the renderer
// reports. The stand-in draws no text in design fonts and no barcodes, so it raises no Font or Barcode errors itself;
// those classes are here for the product's error log.
using System;
using System.Drawing;

namespace Design.Rendering.Errors
{
	public enum RenderErrorType
	{
		ImageNotLoaded,
		BiometricImageLoading
	}

	public class RenderError
	{
		public RenderErrorType ErrorType { get; }
		/// <summary>The cause, set when the renderer reports the error.</summary>
		public Exception Exception { get; internal set; }

		public RenderError(RenderErrorType errorType)
		{
			ErrorType = errorType;
		}
	}

	public class ImageRenderError : RenderError
	{
		public string ImageFilename { get; }

		public ImageRenderError(RenderErrorType errorType, string imageFilename) : base(errorType)
		{
			ImageFilename = imageFilename;
		}
	}

	public class FontRenderError : RenderError
	{
		public string FontFamilyName { get; }
		public FontStyle FontStyle { get; }

		public FontRenderError(RenderErrorType errorType, string fontFamilyName, FontStyle fontStyle) : base(errorType)
		{
			FontFamilyName = fontFamilyName;
			FontStyle = fontStyle;
		}
	}

	public class BarcodeRenderError : RenderError
	{
		public string BarcodeType { get; }
		public string Data { get; }

		public BarcodeRenderError(RenderErrorType errorType, string barcodeType, string data) : base(errorType)
		{
			BarcodeType = barcodeType;
			Data = data;
		}
	}

	public class Barcode2DRenderError : RenderError
	{
		public string BarcodeType { get; }
		public string Data { get; }

		public Barcode2DRenderError(RenderErrorType errorType, string barcodeType, string data) : base(errorType)
		{
			BarcodeType = barcodeType;
			Data = data;
		}
	}

	public class RenderException : Exception
	{
		public RenderError Error { get; }

		public RenderException(RenderError error, string message, Exception innerException) : base(message, innerException)
		{
			Error = error;
		}
	}
}
