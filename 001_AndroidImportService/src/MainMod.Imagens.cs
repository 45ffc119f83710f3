using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// The bytes of an image as JPEG, as the device databases keep their pictures. Null gives
        /// DBNull, so the parameter writes NULL.
        /// </summary>
        public static object ImageToDB(Image image)
        {
            if (image == null) return DBNull.Value;
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The image kept in a blob field; null when the field is null, DBNull or empty. Bytes
        /// that are not an image throw.
        /// </summary>
        public static Image DBToImage(object value)
        {
            return BlobToImage(value);
        }

        /// <summary>
        /// The image of a blob (a byte array or a blob field value); null when it is null, DBNull
        /// or empty. The image is copied out of its stream, so the stream need not stay open.
        /// </summary>
        public static Image BlobToImage(object value)
        {
            byte[] bytes = ObjectToByteArray(value);
            if (bytes.Length == 0) return null;
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image img = Image.FromStream(ms))
            {
                return new Bitmap(img);
            }
        }

        /// <summary>
        /// A copy of an image scaled to fit inside maxWidth x maxHeight, keeping its proportions.
        /// Null gives null.
        /// </summary>
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            if (image == null) return null;
            double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
            int w = Math.Max(1, (int)(image.Width * ratio));
            int h = Math.Max(1, (int)(image.Height * ratio));
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(image, 0, 0, w, h);
            }
            return bmp;
        }

        /// <summary>
        /// A copy of an image with its brightness and contrast changed, for the "pressed" picture
        /// of a device button: each colour is multiplied by brightness (1 leaves it, 1.5 makes it
        /// half as bright again) and spread around the middle grey by contrast (1 leaves it).
        /// </summary>
        public static Image ImageBrightAndContrast(Image image, float brightness, float contrast)
        {
            if (image == null) return null;
            float scale = brightness * contrast;
            float shift = 0.5f * (1f - contrast);
            ColorMatrix cm = new ColorMatrix(new float[][]
            {
                new float[] { scale, 0, 0, 0, 0 },
                new float[] { 0, scale, 0, 0, 0 },
                new float[] { 0, 0, scale, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { shift, shift, shift, 0, 1 }
            });
            Bitmap bmp = new Bitmap(image.Width, image.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, ia);
            }
            return bmp;
        }

        /// <summary>
        /// Draws a device button: a width x height picture filled with the background colour, a
        /// one-pixel border, and the text centred and wrapped in the text colour.
        /// </summary>
        public static Image DrawButton(int width, int height, Font font, string text, Color background, Color foreground, Color border)
        {
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush back = new SolidBrush(background))
                {
                    g.FillRectangle(back, 0, 0, width, height);
                }
                using (Pen pen = new Pen(border, 1))
                {
                    g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                }
                if (!string.IsNullOrEmpty(text))
                {
                    using (SolidBrush fore = new SolidBrush(foreground))
                    using (StringFormat sf = new StringFormat())
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        sf.Trimming = StringTrimming.EllipsisWord;
                        g.DrawString(text, font, fore, new RectangleF(2, 2, width - 4, height - 4), sf);
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// The font size of a button's text for the device's size setting: the base size grows by
        /// a tenth of the setting above 1 (setting 5 gives 1.5 times), as the buttons do.
        /// </summary>
        public static float getFontSize(float baseSize, int fontSize)
        {
            double val = 1d;
            if (fontSize > 1)
            {
                val = ((double)fontSize) / 10.0;
                val++;
            }
            return (float)(baseSize * val);
        }
    }
}
