// Stand-in for the maker's PDF renderer (PdfRendering): a minimal one-page PDF 1.4 holding the first digital-ID page,
// rendered at 300 DPI and embedded as a JPEG image, with the title in the document information.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Design;
using Design.Rendering;

namespace PdfRendering
{
	public static class PdfUtil
	{
		public static Stream RenderDigitalIdToPdf(string title, CardDesign design, CardDesignRenderSettings settings, ICardDesignResourceLoader loader)
		{
			const float Dpi = 300;
			MemoryStream jpeg = new MemoryStream();
			int width, height;
			using (Bitmap page = CardDesignRenderer.RenderDigitalIDPages(design, settings, loader, Dpi, true)[0])
			{
				page.Save(jpeg, ImageFormat.Jpeg);
				width = page.Width;
				height = page.Height;
			}
			string pageWidth = FormattableString.Invariant($"{width * 72 / Dpi:0.##}"), pageHeight = FormattableString.Invariant($"{height * 72 / Dpi:0.##}");

			MemoryStream pdf = new MemoryStream();
			List<long> offsets = new List<long>();
			void Write(string text)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				pdf.Write(bytes, 0, bytes.Length);
			}
			void WriteObject(string dictionary, byte[] stream = null)
			{
				offsets.Add(pdf.Position);
				Write($"{offsets.Count} 0 obj\n{dictionary}\n");
				if (stream != null)
				{
					Write("stream\n");
					pdf.Write(stream, 0, stream.Length);
					Write("\nendstream\n");
				}
				Write("endobj\n");
			}

			byte[] content = Encoding.ASCII.GetBytes($"q {pageWidth} 0 0 {pageHeight} 0 0 cm /Im0 Do Q");
			Write("%PDF-1.4\n");
			WriteObject("<< /Type /Catalog /Pages 2 0 R >>");
			WriteObject("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
			WriteObject($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageWidth} {pageHeight}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>");
			WriteObject($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>", jpeg.ToArray());
			WriteObject($"<< /Length {content.Length} >>", content);
			WriteObject($"<< /Title <FEFF{BitConverter.ToString(Encoding.BigEndianUnicode.GetBytes(title)).Replace("-", "")}> >>");
			long xref = pdf.Position;
			Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
			foreach (long offset in offsets)
			{
				Write($"{offset:D10} 00000 n \n");
			}
			Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			pdf.Position = 0;
			return pdf;
		}
	}
}
