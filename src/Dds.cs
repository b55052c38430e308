using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace MineFen
{
    /// <summary>
    /// DDS 贴图解码：交给 Pfim，再把像素拷进 Bitmap。
    /// </summary>
    internal static class Dds
    {
        public static Image Load(byte[] data)
        {
            using (Pfim.IImage img = Pfim.Pfim.FromStream(new MemoryStream(data)))
            {
                PixelFormat fmt;
                switch (img.Format)
                {
                    case Pfim.ImageFormat.Rgba32: fmt = PixelFormat.Format32bppArgb; break;
                    case Pfim.ImageFormat.Rgb24: fmt = PixelFormat.Format24bppRgb; break;
                    default: throw new NotSupportedException("DDS 像素格式不支持：" + img.Format);
                }
                Bitmap bmp = new Bitmap(img.Width, img.Height, fmt);
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, fmt);
                try
                {
                    // Row by row, since Pfim's stride and the bitmap's may differ.
                    int rowBytes = Math.Min(img.Stride, Math.Abs(bd.Stride));
                    for (int y = 0; y < img.Height; y++)
                        Marshal.Copy(img.Data, y * img.Stride, bd.Scan0 + y * bd.Stride, rowBytes);
                }
                finally
                {
                    bmp.UnlockBits(bd);
                }
                return bmp;
            }
        }
    }
}
