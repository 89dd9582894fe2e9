/*
 * Turns hex-encoded ink stroke data into a frozen bitmap for display, while keeping the hex as
 * Value and reporting its type as Signature. EMVTransactionBase builds one from a screen's
 * signature result and passes it to ProcessData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace TelsaLio.Core.Models
{
    class InkStrokesSignature : ISignatureData, IData
    {
        public string Type
        {
            get
            {
                return "Signature";
            }

        }

        public string Value
        {
            get;
            internal set;
        }

        public bool IsTLV
        {
            get
            {
                return false;
            }
        }

        protected ImageSource Image;

        public ImageSource GetImage()
        {
            return Image;
        }

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            throw new NotImplementedException();
        }

        public InkStrokesSignature(string HexData)
        {
            Value = HexData;

            // The bitmap is sized to the stroke bounds, truncated to whole pixels at 96 DPI. The
            // translate moves the top-left corner of the bounds to the origin, so drawing starts
            // at the bitmap's corner.
            var collection = new StrokeCollection(new MemoryStream(utils.HexStringToByteArray(HexData)));
            var bmp = new RenderTargetBitmap((int)collection.GetBounds().Width,
                (int)collection.GetBounds().Height, 96, 96, PixelFormats.Default);
            var v = new DrawingVisual();
            using (var c = v.RenderOpen())
            {
                c.PushTransform(new TranslateTransform(-collection.GetBounds().X, -collection.GetBounds().Y));
                collection.Draw(c);
            }
            bmp.Render(v);
            // Freezing makes the image read-only and usable from other threads.
            bmp.Freeze();
            Image = bmp;
        }
    }
}
