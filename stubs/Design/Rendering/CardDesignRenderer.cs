// Stand-in for the maker's card-design renderer (Design.Rendering): draws a parsed design on a white card of its size.
// Each dynamic field shows the value the product's data callback returns, each photo the bitmap its biometric-image
// callback returns. It draws no static artwork and no barcodes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Design.Rendering.Errors;
using Microsoft.Win32;

namespace Design.Rendering
{
	public delegate object ResolveDataCallback(DynamicField field);

	public delegate Bitmap ResolveBiometricImageCallback(BiometricImageType type);

	public delegate byte[] ApplyEncryptionCallback(int keyIndex, string plainText);

	public interface ICardDesignResourceLoader
	{
		object ResolveData(DynamicField field);
		Bitmap ResolveBiometricImage(BiometricImageType type);
		Font CreateFont(float emSize);
	}

	/// <summary>
	/// Text is drawn in fontFamily, else in sans serif. The folders and applyEncryption are taken as the callers pass them: the
	/// stand-in loads no design fonts (libgdiplus draws private fonts as empty boxes) and draws no images or barcodes of its own.
	/// </summary>
	public class CardDesignFolderResourceLoader : ICardDesignResourceLoader, IDisposable
	{
		private readonly ResolveDataCallback _resolveData;
		private readonly ResolveBiometricImageCallback _resolveBiometricImage;
		private readonly float _textScale;
		private readonly FontFamily _fontFamily;

		public CardDesignFolderResourceLoader(string fontFolder, string imageFolder, ResolveDataCallback resolveData, ResolveBiometricImageCallback resolveBiometricImage, ApplyEncryptionCallback applyEncryption, float textScale = 1, FontFamily fontFamily = null)
		{
			_resolveData = resolveData;
			_resolveBiometricImage = resolveBiometricImage;
			_textScale = textScale;
			_fontFamily = fontFamily ?? FontFamily.GenericSansSerif;
		}

		public object ResolveData(DynamicField field)
		{
			return _resolveData(field);
		}

		public Bitmap ResolveBiometricImage(BiometricImageType type)
		{
			return _resolveBiometricImage(type);
		}

		public Font CreateFont(float emSize)
		{
			return new Font(_fontFamily, emSize * _textScale, GraphicsUnit.Pixel);
		}

		/// <summary>The stand-in holds nothing to release.</summary>
		public void Dispose()
		{
		}
	}

	public class CardDesignRenderSettings
	{
		/// <summary>False: fields show their names and no callback is called.</summary>
		public bool UseDataSubstitution { get; set; }
		/// <summary>Outlines in red an element whose callback failed.</summary>
		public bool DrawErrorOutlines { get; set; }
		/// <summary>True: a failing callback's RenderException ends the rendering; false: it is reported as a RenderError.</summary>
		public bool CancelOnError { get; set; }
		/// <summary>Shows a grey box where a biometric image is missing.</summary>
		public bool UsePreviewMode { get; set; }
		/// <summary>Formats the field values.</summary>
		public CultureInfo CultureInfo { get; set; }

		public static CardDesignRenderSettings GetDefaultPreviewSettings(CultureInfo cultureInfo)
		{
			return new CardDesignRenderSettings { UseDataSubstitution = true, DrawErrorOutlines = true, UsePreviewMode = true, CultureInfo = cultureInfo };
		}

		public static CardDesignRenderSettings GetDefaultPrintSettings()
		{
			return new CardDesignRenderSettings { UseDataSubstitution = true, CancelOnError = true, CultureInfo = CultureInfo.CurrentCulture };
		}
	}

	public static class CardDesignRenderer
	{
		/// <summary>Resolves the layer's biometric images ahead of Render (the product's callbacks keep them); Render reports what fails.</summary>
		public static void PreloadResources(CardDesign design, DesignLayer layer, CardDesignRenderSettings settings, ICardDesignResourceLoader loader)
		{
			if (layer == null || !settings.UseDataSubstitution)
			{
				return;
			}
			foreach (BiometricImageElement image in layer.Elements.OfType<BiometricImageElement>())
			{
				try
				{
					loader.ResolveBiometricImage(image.ImageType);
				}
				catch (RenderException)
				{
				}
			}
		}

		/// <summary>Draws one layer in 96-DPI units; the caller scales the Graphics.</summary>
		public static IEnumerable<RenderError> Render(Graphics graphics, CardDesign design, DesignLayer layer, CardDesignRenderSettings settings, ICardDesignResourceLoader loader)
		{
			return Draw(graphics, layer?.Elements ?? new DesignElement[0], settings, loader);
		}

		/// <summary>Page 1: the front with the digital-ID document's elements over it; page 2: the back of a double-sided design.</summary>
		public static Bitmap[] RenderDigitalIDPages(CardDesign design, CardDesignRenderSettings settings, ICardDesignResourceLoader loader, float dpi, bool firstPageOnly = false)
		{
			float scale = dpi / 96F;
			List<Bitmap> pages = new List<Bitmap>();
			foreach (CardDesignDocument side in design.IsSingleSided || firstPageOnly ? new[] { design.FrontDocument } : new[] { design.FrontDocument, design.BackDocument })
			{
				bool landscape = side.Orientation == Orientation.Landscape;
				Bitmap page = new Bitmap((int)((landscape ? design.CardHeight : design.CardWidth) * scale), (int)((landscape ? design.CardWidth : design.CardHeight) * scale));
				page.SetResolution(dpi, dpi);
				using (Graphics graphics = Graphics.FromImage(page))
				{
					graphics.Clear(Color.White);
					graphics.ScaleTransform(scale, scale);
					IEnumerable<DesignElement> elements = side.Layers.SelectMany(layer => layer.Elements);
					Draw(graphics, pages.Count == 0 ? elements.Concat(design.DigitalID?.Document.Elements ?? new DesignElement[0]) : elements, settings, loader);
				}
				pages.Add(page);
			}
			return pages.ToArray();
		}

		private static List<RenderError> Draw(Graphics graphics, IEnumerable<DesignElement> elements, CardDesignRenderSettings settings, ICardDesignResourceLoader loader)
		{
			List<RenderError> errors = new List<RenderError>();
			foreach (DesignElement element in elements)
			{
				try
				{
					if (element is DynamicField field)
					{
						string text = settings.UseDataSubstitution ? Convert.ToString(loader.ResolveData(field), settings.CultureInfo) : field.Name;
						using (Font font = loader.CreateFont(field.Bounds.Height * 0.7F))
						{
							graphics.DrawString(text, font, Brushes.Black, field.Bounds);
						}
					}
					else
					{
						Bitmap image = settings.UseDataSubstitution ? loader.ResolveBiometricImage(((BiometricImageElement)element).ImageType) : null;
						if (image != null)
						{
							graphics.DrawImage(image, element.Bounds);
						}
						else if (settings.UsePreviewMode)
						{
							graphics.FillRectangle(Brushes.LightGray, element.Bounds);
						}
					}
				}
				catch (RenderException ex) when (!settings.CancelOnError)
				{
					ex.Error.Exception = ex.InnerException ?? ex;
					errors.Add(ex.Error);
					if (settings.DrawErrorOutlines)
					{
						graphics.DrawRectangle(Pens.Red, element.Bounds.X, element.Bounds.Y, element.Bounds.Width, element.Bounds.Height);
					}
				}
			}
			return errors;
		}
	}

	public static class TextUtil
	{
		/// <summary>Windows' "make text bigger" setting as a factor; 1 where it is not set (as under Mono).</summary>
		public static float PrimaryMonitorTextScalingFactor => Convert.ToSingle(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", 100) ?? 100) / 100F;
	}
}
