/*
 * Renders card designs into PNG streams for display: a data-bound preview of one side for a given
 * person, a blank-data thumbnail, and every page of a digital ID. Each path builds a resource
 * loader over the design folder's Fonts and Images subfolders and hands it to CardDesignRenderer
 * with render settings. The full preview plugs in callbacks that supply person data, cached
 * biometric bitmaps and encryption, while the thumbnail and digital ID paths plug in callbacks
 * that return empty values. Failures are signalled by a null stream or an empty array, not by
 * exceptions. A separate helper formats render errors as short log strings.
 */
using Design;
using Design.Rendering;
using Design.Rendering.Errors;
using Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BadgeMaker.Configuration;
using BiometricImageType = BadgeMaker.Configuration.BiometricImageType;

namespace BadgeMaker {
	public static class CardPreview {
		public static CardDesign OpenCardDesign(string path) {
			return CardDesignParser.Parse(path);
		}

		public static Stream GeneratePreview(CardDesignInfo cardDesignInfo, string cardDesignFolder, CardDesign cardDesign, PersonRecord record, IDictionary<BiometricImageType, Stream> biometricImages, bool front, bool digitalID, ILogger? errorLogger = null, Action<IEnumerable<RenderError>>? errorHandler = null) {
			try {
				// Since && binds tighter than ||, this returns null in two cases: the back of a
				// single-sided card for a normal preview, or the back of a digital ID whose
				// document reference type is not SVG.
				if (!digitalID && cardDesign.IsSingleSided && !front || digitalID && !front && cardDesign.DigitalID?.Document?.ReferenceType != ReferenceType.SVG) {
					return null; // Failed to create preview
				}

				int width = (int)cardDesign.CardWidth, height = (int)cardDesign.CardHeight;
				// A landscape side swaps the design's width and height so the bitmap matches that
				// side's orientation.
				if ((front ? cardDesign.FrontDocument : cardDesign.BackDocument).Orientation == Orientation.Landscape) {
					width = (int)cardDesign.CardHeight;
					height = (int)cardDesign.CardWidth;
				}

				string fontFolder = Path.Combine(cardDesignFolder, "Fonts");
				string imageFolder = Path.Combine(cardDesignFolder, "Images");

				ResolveDataCallback resolveData = MakeDataResolveCallback(cardDesignInfo, record);
				ResolveBiometricImageCallback resolveBiometricImage = MakeBiometricImageResolveCallback(biometricImages);
				ApplyEncryptionCallback applyEncryption = cardDesignInfo.MakeEncryptionCallback().Invoke;
				const int RenderingDPI = 150;
				// Converts the 96 DPI design size to 150 DPI pixels, truncating; for example, a
				// width of 324 becomes (int)(324 / 96 * 150) = (int)506.25 = 506.
				width = (int)(width / 96F * RenderingDPI);
				height = (int)(height / 96F * RenderingDPI);

				// The last argument is the inverse of the primary monitor's text scaling factor.
				using (CardDesignFolderResourceLoader resourceLoader = new CardDesignFolderResourceLoader(fontFolder, imageFolder, resolveData, resolveBiometricImage, applyEncryption, 1F / TextUtil.PrimaryMonitorTextScalingFactor)) {
					CardDesignRenderSettings renderSettings = CardDesignRenderSettings.GetDefaultPreviewSettings(CultureInfo.InvariantCulture);
					if (digitalID) {
						// Digital ID pages are rendered at 300 rather than the 150 used for the
						// card bitmap below, and they return from this branch without reaching the
						// fixed-layout rendering.
						Bitmap[] pages = CardDesignRenderer.RenderDigitalIDPages(cardDesign, renderSettings, resourceLoader, 300, front);
						try {
							// The front needs at least one page and the back needs a second page,
							// because index 0 is the front and index 1 the back.
							if (pages.Length < 1 || !front && pages.Length < 2) {
								return null;
							}

							Bitmap bmp = pages[front ? 0 : 1];
							MemoryStream stream = new MemoryStream();
							bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							// The stream is rewound so the caller reads the PNG from its start;
							// the finally block then disposes every page, including the one
							// already saved.
							stream.Seek(0, SeekOrigin.Begin);
							return stream;
						} finally {
							foreach (Bitmap page in pages) {
								page.Dispose();
							}
						}
					}

					using (Bitmap img = new Bitmap(width, height)) {
						using (Graphics? gfx = Graphics.FromImage(img)) {
							gfx.FillRectangle(Brushes.White, 0, 0, img.Width, img.Height);

							// The bitmap already has 150 DPI pixel dimensions, so this scale lets
							// the renderer draw in 96 DPI design units and still fill it.
							gfx.ScaleTransform(RenderingDPI / 96F, RenderingDPI / 96F); // Scale from 96 DPI to 150 DPI

							// Only the first fixed-layout layer of the chosen side is drawn; if
							// none exists, null is passed on to the renderer.
							DesignLayer fixedLayoutLayer = (front ? cardDesign.FrontDocument : cardDesign.BackDocument)
								.Layers.FirstOrDefault(layer => layer.Type == LayerType.FixedLayout);

							CardDesignRenderer.PreloadResources(cardDesign, fixedLayoutLayer, renderSettings, resourceLoader);
							IEnumerable<RenderError> renderErrors = CardDesignRenderer.Render(gfx, cardDesign, fixedLayoutLayer, renderSettings, resourceLoader);
							// Render errors are only reported through the optional handler; the
							// preview is still returned when errors occur.
							if (renderErrors.Any() && errorHandler != null) {
								errorHandler(renderErrors);
							}

							MemoryStream stream = new MemoryStream();
							img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							stream.Seek(0, SeekOrigin.Begin);
							return stream;
						}
					}
				}
			} catch (Exception ex) {
				// Any exception, including a RenderException thrown by the biometric callback, is
				// logged when a logger is given and becomes a null result.
				errorLogger?.Warning("Failed to generate card preview:", ex);
				return null;
			}
		}

		public static Stream GenerateThumbnail(string cardDesignFolder, CardDesign cardDesign, bool front) {
			try {
				if (cardDesign.IsSingleSided && !front) {
					return null; // Failed to create preview
				}

				// The thumbnail stays at the design's 96 DPI size with no scale transform, unlike
				// the preview.
				int width = (int)cardDesign.CardWidth, height = (int)cardDesign.CardHeight;
				if ((front ? cardDesign.FrontDocument : cardDesign.BackDocument).Orientation == Orientation.Landscape) {
					width = (int)cardDesign.CardHeight;
					height = (int)cardDesign.CardWidth;
				}

				string fontFolder = Path.Combine(cardDesignFolder, "Fonts");
				string imageFolder = Path.Combine(cardDesignFolder, "Images");

				using (Bitmap img = new Bitmap(width, height)) {
					using (Graphics? gfx = Graphics.FromImage(img)) {
						// Data substitution is off and the callbacks return an empty string or
						// null, so no person data or biometric image reaches the thumbnail.
						using (CardDesignFolderResourceLoader resourceLoader = new CardDesignFolderResourceLoader(fontFolder, imageFolder,
							dynamicField => "",
							imageType => null,
							(keyID, plainData) => new byte[16])) {
							gfx.FillRectangle(Brushes.White, 0, 0, img.Width, img.Height);

							// The first layer of the side is drawn, whatever its type.
							DesignLayer layer = (front ? cardDesign.FrontDocument : cardDesign.BackDocument)
								.Layers.FirstOrDefault();

							CultureInfo cultureInfo = CultureInfo.InvariantCulture;

							CardDesignRenderSettings settings = new CardDesignRenderSettings() {
								UseDataSubstitution = false,
								DrawErrorOutlines = false,
								CancelOnError = false,
								UsePreviewMode = true,
								CultureInfo = cultureInfo
							};
							// Render errors are discarded here, and any exception is turned into a
							// null stream.
							CardDesignRenderer.Render(gfx, cardDesign, layer, settings, resourceLoader);

							MemoryStream stream = new MemoryStream();
							img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							stream.Seek(0, SeekOrigin.Begin);
							return stream;
						}
					}
				}
			} catch (Exception) {
				return null;
			}
		}

		public static Stream[] GenerateDigitalIDPreviews(string cardDesignFolder, CardDesign cardDesign) {
			try {
				// A design without a digital ID yields an empty array, as does any failure in the
				// catch below.
				if (cardDesign.DigitalID == null) {
					return new Stream[0];
				}

				string fontFolder = Path.Combine(cardDesignFolder, "Fonts");
				string imageFolder = Path.Combine(cardDesignFolder, "Images");
				using (CardDesignFolderResourceLoader resourceLoader = new CardDesignFolderResourceLoader(fontFolder, imageFolder,
					dynamicField => "",
					imageType => null,
					(keyID, plainData) => new byte[16])) {
					CultureInfo cultureInfo = CultureInfo.InvariantCulture;

					CardDesignRenderSettings settings = new CardDesignRenderSettings() {
						UseDataSubstitution = false,
						DrawErrorOutlines = false,
						CancelOnError = false,
						UsePreviewMode = true,
						CultureInfo = cultureInfo
					};
					// All pages are rendered at 96, one stream per page in the order the renderer
					// returns them.
					Bitmap[] pages = CardDesignRenderer.RenderDigitalIDPages(cardDesign, settings, resourceLoader, 96);
					try {
						MemoryStream[] streams = new MemoryStream[pages.Length];
						for (int i = 0; i < pages.Length; i++) {
							streams[i] = new MemoryStream();
							pages[i].Save(streams[i], System.Drawing.Imaging.ImageFormat.Png);
							streams[i].Seek(0, SeekOrigin.Begin);
						}

						return streams;
					} finally {
						foreach (Bitmap bmp in pages) {
							bmp.Dispose();
						}
					}
				}
			} catch {
				return new Stream[0];
			}
		}

		public static string GetRenderErrorLogMessage(RenderError error) {
			StringBuilder log = new StringBuilder();

			log.Append('(');

			log.Append(error.ErrorType);
			// Only image, font and barcode errors add details; any other type yields just its
			// error type in parentheses, for example "(ImageNotLoaded path='logo.png')".
			if (error is ImageRenderError imageError) {
				log.Append(" path='").Append(imageError.ImageFilename).Append("'");
			} else if (error is FontRenderError fontError) {
				log.Append(" font='").Append(fontError.FontFamilyName);
				log.Append("' style=").Append(fontError.FontStyle);
			} else if (error is BarcodeRenderError barcodeError) {
				log.Append(" type=").Append(barcodeError.BarcodeType);
				log.Append(" data='").Append(barcodeError.Data).Append("'");
			} else if (error is Barcode2DRenderError barcode2DError) {
				log.Append(" type=").Append(barcode2DError.BarcodeType);
				log.Append(" data='").Append(barcode2DError.Data).Append("'");
			}

			log.Append(')');
			return log.ToString();
		}

		private static ResolveDataCallback MakeDataResolveCallback(CardDesignInfo cardDesignInfo, PersonRecord record) {
			// Person values are keyed by full column name, and ToDictionary throws if two
			// properties share a name.
			Dictionary<string, object?> personData = record.Definition.Properties.ToDictionary(column => column.FullColumnName, column => record[column]);
			// The card serial number is a fixed value, while the status check URL comes from the
			// record.
			Dictionary<DataBindingSource, string?> cardProperties = new Dictionary<DataBindingSource, string?>() {
				{ DataBindingSource.CardSerialNumber, "1234CDEF" },
				{ DataBindingSource.StatusCheckUrl, record[DB.Person_Table.StatusCheckUrl_Column]?.ToString() }
			};
			return cardDesignInfo.MakeResolveDataCallback(personData, cardProperties).Invoke;
		}

		private static ResolveBiometricImageCallback MakeBiometricImageResolveCallback(IDictionary<BiometricImageType, Stream> biometricImages) {
			// This cache belongs to the returned callback, so each bitmap is decoded at most once
			// for the lifetime of that callback.
			Dictionary<Design.BiometricImageType, Bitmap> loadedBiometricImages = new Dictionary<Design.BiometricImageType, Bitmap>();
			return biometricImageType => {
				if (!loadedBiometricImages.ContainsKey(biometricImageType)) {
					try {
						BiometricImageType imageType = biometricImageType == Design.BiometricImageType.Fingerprint ? BiometricImageType.Signature : BiometricImageType.PassportPhoto;
						if (!biometricImages.ContainsKey(imageType) || biometricImages[imageType] == null) {
							// A missing or null stream is cached as null, so later lookups return
							// null without checking again.
							loadedBiometricImages[biometricImageType] = null;
						} else {
							Bitmap img = new Bitmap(biometricImages[imageType]);
							// Load the image data here to prevent the stream from being closed before we actually use it for rendering.
							_ = img.PropertyItems;
							loadedBiometricImages[biometricImageType] = img;
						}
					} catch (Exception ex) {
						// A failed load is not cached, so the next call tries again; the error
						// carries ImageNotLoaded with the requested type name.
						throw new RenderException(new ImageRenderError(RenderErrorType.ImageNotLoaded, biometricImageType.ToString()), string.Format("Failed to load {0} biometric image.", biometricImageType), ex);
					}
				}

				return loadedBiometricImages[biometricImageType];
			};
		}
	}
}
