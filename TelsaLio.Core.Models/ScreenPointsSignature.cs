/*
 * Turns a hex string of signature points into a frozen 256 by 128 bitmap. The bytes are read as
 * x,y pairs, and each pair is joined to the one before it with a one-pixel black line. A y of 255
 * marks a pen lift, so no line is drawn to or from that point. Value keeps the original hex, and
 * the image is built once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelsaLio.Core.Models
{
    public partial class ScreenPointsSignature:ISignatureData {
        protected ImageSource Image;
        #region ISignature Implent
        public string Type { get { return "Signature"; } }
        /// <summary>
        /// return HexData of signature
        /// </summary>
        public string Value { get; internal set; }
        public bool IsTLV { get { return false; } }
        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return new List<TLV>();
        }
        public ImageSource GetImage()
        {
            return Image;
        }
        #endregion
        public ScreenPointsSignature(string HexData)
        {
            Value = HexData;
            Pen p = new Pen(Brushes.Black, 1);
            // The data is expected to hold an even number of bytes, at least two, because the
            // first pair seeds PrePoint and the loop reads raw[i+1].
            byte[] raw = utils.HexStringToByteArray(HexData);
            Point PrePoint = new Point(raw[0],raw[1]);
            int i = 2;
            RenderTargetBitmap bitmap = new RenderTargetBitmap(256, 128,
                 96, 96, PixelFormats.Default);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                for (; i < raw.Length; i += 2)
                {
                    Point CurPoint = new Point(raw[i],raw[i+1]);
                    // Example: points (10,20), (30,40), (0,255), (50,60) draw only the line from
                    // (10,20) to (30,40); the lift point breaks the stroke on both sides.
                    if ((CurPoint.Y != 255) && (PrePoint.Y != 255))
                        dc.DrawLine(p, PrePoint, CurPoint);
                    PrePoint = CurPoint;
                }
            }
            bitmap.Render(drawingVisual);
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that drew it.
            bitmap.Freeze();
            Image = bitmap;
        }
    }
}
