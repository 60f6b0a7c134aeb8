/*
 * Detects whether a stream holds PNG, JPEG or BMP data by comparing its leading bytes with fixed
 * signatures, and re-encodes images through System.Drawing. DetermineImageFormat reads from the
 * start of a seekable stream and then seeks back, so a later ConvertImage call can decode the same
 * stream from the start.
 */
using System.Drawing;
using System.IO;
using System.Linq;

using BadgeMaker.Configuration;

namespace BadgeMaker
{
    public class ImageUtil
    {
        public static ImageFormat? DetermineImageFormat(Stream imageStream)
        {
            if (imageStream.CanSeek)
            {
                imageStream.Seek(0, SeekOrigin.Begin);
            }

            // Create a buffer that's big enough to hold any of the headers.
            byte[] headerBytes = new byte[8];
            // Read may return fewer than 8 bytes and leave the unfilled slots zero. An empty
            // stream therefore matches no signature and yields null.
            int bytesRead = imageStream.Read(headerBytes, 0, headerBytes.Length);

            try
            {
                // The 8-byte signature is tested first, and the shorter ones compare only a prefix
                // of their own length.
                if (headerBytes.Take(_pngHeader.Length).SequenceEqual(_pngHeader))
                {
                    return ImageFormat.Png;
                }

                if (headerBytes.Take(_jpgHeader.Length).SequenceEqual(_jpgHeader))
                {
                    return ImageFormat.Jpg;
                }

                if (headerBytes.Take(_bmpHeader.Length).SequenceEqual(_bmpHeader))
                {
                    return ImageFormat.Bmp;
                }
                
                return null;
            }
            finally
            {
                if (imageStream.CanSeek)
                {
                    // The stream was rewound before reading, so seeking back by bytesRead returns
                    // a seekable stream to offset 0. This runs on every return path. A
                    // non-seekable stream stays past the consumed bytes.
                    imageStream.Seek(-bytesRead, SeekOrigin.Current);
                }
            }
        }

        public static Stream ConvertImage(Stream imageStream, ImageFormat destinationFormat)
        {
            // The MemoryStream is not disposed here, so the caller owns it. The Bitmap is disposed
            // when the using block exits, after Save has written to the stream.
            MemoryStream convertedImageStream = new MemoryStream();
            using (Bitmap image = new Bitmap(imageStream))
            {
                image.Save(convertedImageStream, ConvertImageFormat(destinationFormat));
                return convertedImageStream;
            }
        }

        private static System.Drawing.Imaging.ImageFormat ConvertImageFormat(ImageFormat inputFormat)
        {
            switch (inputFormat)
            {
                case ImageFormat.Png:
                    return System.Drawing.Imaging.ImageFormat.Png;

                case ImageFormat.Jpg:
                    return System.Drawing.Imaging.ImageFormat.Jpeg;

                case ImageFormat.Bmp:
                // Bmp and any other value not listed above fall back to BMP encoding.
                default:
                    return System.Drawing.Imaging.ImageFormat.Bmp;
            }
        }

        private static readonly byte[] _pngHeader = new byte[]
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
        };

        private static readonly byte[] _jpgHeader = new byte[]
        {
            0xFF, 0xD8, 0xFF
        };

        private static readonly byte[] _bmpHeader = new byte[]
        {
            0x42, 0x4D
        };
    }
}
