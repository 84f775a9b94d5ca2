//代替 Emgu CV：只含 GKNMAPI.cs 用到的 8 位元 Mat、最大最小值與 Jet 色彩映射
using System;
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U }
    public enum ColorMapType { Jet }
}

namespace Emgu.CV.Structure
{
    public struct Bgr
    {
    }
}

namespace Emgu.CV
{
    public class Mat
    {
        public int Rows, Cols, Channels;
        internal byte[] Data;

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Create(rows, cols, channels);
        }

        internal void Create(int rows, int cols, int channels)
        {
            Rows = rows;
            Cols = cols;
            Channels = channels;
            // This stub zero-fills new data, whereas an Emgu CV Mat created at a given size leaves
            // its contents uninitialized.
            Data = new byte[rows * cols * channels];
        }

        public void SetTo(byte[] data)
        {
            Array.Copy(data, Data, Data.Length);
        }

        //dst = src * alpha + beta，四捨五入並限制在0~255
        public void ConvertTo(Mat dst, DepthType rtype, double alpha, double beta)
        {
            dst.Create(Rows, Cols, Channels);
            for (int i = 0; i < Data.Length; i++)
            {
                dst.Data[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(Data[i] * alpha + beta)));
            }
        }

        public Image<TColor, TDepth> ToImage<TColor, TDepth>()
        {
            return new Image<TColor, TDepth>(this);
        }
    }

    public class Image<TColor, TDepth>
    {
        private Mat mat;

        internal Image(Mat mat)
        {
            this.mat = mat;
        }

        //BGR位元組轉成24位元Bitmap
        public Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(mat.Cols, mat.Rows, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            byte[] d = mat.Data;
            for (int i = 0; i < mat.Rows * mat.Cols; i++)
            {
                bmp.SetPixel(i % mat.Cols, i / mat.Cols, Color.FromArgb(d[3 * i + 2], d[3 * i + 1], d[3 * i]));
            }
            return bmp;
        }
    }

    public static class CvInvoke
    {
        /// <summary>
        /// minIdx and maxIdx are ignored here, while Emgu CV writes the positions of the extremes
        /// into them when they are given.
        /// </summary>
        public static void MinMaxIdx(Mat src, out double min, out double max, int[] minIdx, int[] maxIdx)
        {
            min = src.Data.Min();
            max = src.Data.Max();
        }

        //單通道0~255轉成BGR：深藍、青、黃到深紅
        public static void ApplyColorMap(Mat src, Mat dst, ColorMapType colorMap)
        {
            dst.Create(src.Rows, src.Cols, 3);
            for (int i = 0; i < src.Data.Length; i++)
            {
                double x = src.Data[i] / 255.0;
                for (int c = 0; c < 3; c++)
                {
                    //c=0藍、1綠、2紅
                    dst.Data[3 * i + c] = (byte)Math.Round(255 * Math.Max(0, Math.Min(1, 1.5 - Math.Abs(4 * x - 1 - c))));
                }
            }
        }
    }
}
