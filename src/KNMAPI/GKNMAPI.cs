/*
 * Turns an image file into a list of color-mapped bitmaps, one for each 2-D slice of the 3-D array
 * that GetKurtNoiseMaps returns for that file. Process copies the input to a temp file and passes
 * that path as an MWArray. It flattens each slice into a float buffer, which colormapTrans
 * stretches to 1..255 before the values are written as bytes into an 8-bit Mat. myImagesc then
 * stretches the Mat again and applies the Jet colormap before it is converted to a Bitmap. The
 * constructor sets capability flags that a host can read, and Rotate is a separate GDI+ helper.
 */
using System;
using System.Collections.Generic;
using MathWorks.MATLAB.NET.Arrays;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using TypeLibrary.TypeDefine;
using GetKurtNoiseMaps;
using System.IO;

namespace GKNMAPI
{
    public class KNMClass
    {
        /// <summary>
        /// Chart result list, created empty in the constructor; GetChartNo reports the companion
        /// counter, not this list's size.
        /// </summary>
        private List<retChart> retCharts;
        private int retChartNo;
        
        /// <summary>
        /// 是否使用進度條
        /// </summary>
        public bool isHaveProgressBar { get; set; }
        /// <summary>
        /// 是否有參數可調
        /// </summary>
        public bool isHaveParameter { get; set; }
        /// <summary>
        /// 回傳值是否有Chart
        /// </summary>
        public bool isHaveChart { get; set; }
        /// <summary>
        /// 可調參數名稱
        /// </summary>
        public string[] parameterNamesList { get; set; }
        /// <summary>
        /// 可調參數目前最大值
        /// </summary>
        public int[] parameterMaxList { get; set; }
        /// <summary>
        /// 可調參數目前最小值
        /// </summary>
        public int[] parameterMinList { get; set; }
        /// <summary>
        /// 可調參數目前預設值
        /// </summary>
        public int[] defaultParameterList { get; set; }
        /// <summary>
        /// 程式方法初始化，只調用一次，
        /// 之後方法會重複呼叫
        /// </summary>
        public KNMClass()
        {
            // With every flag false and all parameter arrays empty, a host reading these
            // properties sees no progress bar, no tunable parameters and no chart output.
            isHaveProgressBar = false;
            isHaveParameter = false;
            isHaveChart = false;

            parameterNamesList = new string[] { };
            parameterMaxList = new int[] { };
            parameterMinList = new int[] { };
            defaultParameterList = new int[] { };

            retCharts = new List<retChart>();
            retChartNo = 0;
        }

        public delegate void fnProgress(int percent);

        /// <summary>
        /// process是一張影像進來就回傳一次影像的方法
        /// </summary>
        /// <param name="image_in">透過程式夾進來影像的路徑，可以不實際開啟影像即可讀取</param>
        /// <param name="fnPro">協助呈現進度的method，尚未實做!!</param>
        /// <returns>必須要回傳影像!!格式務必為Bitmap，建議使用影像暫存方式，</returns>
        public List<Bitmap> Process(string image_in, int[] para = null, fnProgress fnPro = null ){
            try
            {
                string tempName="";

                if (File.Exists(image_in))
                {
                    FileInfo mFile = new FileInfo(image_in);
                    // The copy always gets the same name in the system temp folder and keeps only
                    // the original extension, so a.png becomes temp.png and each call overwrites
                    // the previous copy.
                    tempName = Path.Combine(Path.GetTempPath(),"temp"+mFile.Extension);
                    File.Copy(image_in, tempName, true);
                }
                else
                {
                    // A missing input file yields an empty list instead of an exception.
                    return new List<Bitmap>();
                }
                List<Bitmap> bitmapList = new List<Bitmap>();
                GKNMClass kurtosisObject = new GKNMClass();

                foreach (var item in kurtosisObject.GetKurtNoiseMaps(3, (MWArray)tempName))
                {
                    // Each item becomes a 3-D array: the first dimension indexes slices, and the
                    // other two give the size of each slice.
                    System.Array A = item.ToArray();
                    int Xsize = A.GetLength(1);
                    int Ysize = A.GetLength(2);
                    int allSize = A.GetLength(1) * A.GetLength(2);

                    for (int i = 0; i < A.GetLength(0); i++)
                    {
                        float[] aryLut = new float[allSize];

                        for (int j = 0; j < A.GetLength(1); j++)
                        {
                            for (int k = 0; k < A.GetLength(2); k++)
                            {
                                // Flattening is row-major: in a 4x5 slice, element (j=2, k=3)
                                // lands at index 2*5+3 = 13.
                                aryLut[j * A.GetLength(2) + k] = (float)A.GetValue(i, j, k);
                            }
                        }
                        // Rescales in place so the smallest value maps to 1 and the largest to
                        // 255; a constant slice divides 0 by 0 and turns every entry into NaN.
                        colormapTrans(aryLut);
                        byte[] aryData = new byte[allSize];

                        for (int j = 0; j < aryLut.Length; j++)
                        {
                            try
                            {
                                // NaN entries become 0, whether they come from a constant slice or
                                // from NaN input.
                                if (float.IsNaN(aryLut[j]))
                                {
                                    aryData[j] = 0;
                                }
                                else
                                {
                                    // Convert.ToByte rounds to nearest with ties to even, so 127.5
                                    // becomes 128; values outside 0..255 throw and are caught
                                    // below.
                                    aryData[j] = Convert.ToByte(aryLut[j]);
                                }

                            }
                            catch (Exception exc)
                            {
                                // A failed conversion is logged and leaves that byte at its
                                // default of 0, so one bad value does not drop the whole slice.
                                Console.WriteLine(exc.Message);
                                continue;
                            }
                        }
                        // Xsize becomes the row count and Ysize the column count, matching the
                        // j-then-k order used when flattening.
                        Mat matArray = new Mat(Xsize, Ysize, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
                        matArray.SetTo(aryData);
                        // Stretches again over the actual byte range and applies Jet, which yields
                        // a three-channel BGR image.
                        Mat z = myImagesc(matArray);
                        Bitmap mBmp = z.ToImage<Bgr, byte>().ToBitmap();
                        bitmapList.Add(mBmp);
                    }

                }
                return bitmapList;
            }
            catch (Exception)
            {
                // Any failure, even in a later slice, discards the bitmaps already built and
                // returns an empty list.
                return new List<Bitmap>();
            }
        }

        public int GetChartNo()
        {
            return retChartNo;
        }

        //將資料合理Mapping到0~255
        private void colormapTrans(double[] doubleArray)
        {
            double[] sortArray = (double[])doubleArray.Clone();
            // The sorted copy is used only to read the minimum and maximum, and an empty array
            // fails at the next line; because Array.Sort puts NaN before every number, a single
            // NaN becomes the minimum and makes every result NaN.
            Array.Sort(sortArray);

            double min = sortArray[0];
            double max = sortArray[doubleArray.Length - 1];
            for (int i = 0; i < doubleArray.Length; i++)
            {
                // Example: inputs 2, 4, 6 give 0, 127.5 and 255; the next check then raises the 0
                // to 1.
                doubleArray[i] = ((doubleArray[i] - min) * 255 / (max - min));
                if (doubleArray[i] == 0)
                {
                    doubleArray[i] = 1;
                }
            }
        }

        //將資料合理Mapping到0~255
        private void colormapTrans(float[] floatArray)
        {
            float[] sortArray = (float[])floatArray.Clone();
            // Uses the same min/max approach as the double overload; Process calls this float
            // version.
            Array.Sort(sortArray);

            float min = sortArray[0];
            float max = sortArray[floatArray.Length - 1];
            for (int i = 0; i < floatArray.Length; i++)
            {
                floatArray[i] = ((floatArray[i] - min) * 255 / (max - min));
                if (floatArray[i] == 0)
                {
                    floatArray[i] = 1;
                }
            }
        }

        //影像旋轉
        private Bitmap Rotate(Bitmap b, int angle)
        {
            // The C# remainder keeps the sign, so -450 becomes -90, not 270.
            angle = angle % 360;

            //弧度轉換
            double radian = angle * Math.PI / 180.0;
            double cos = Math.Cos(radian);
            double sin = Math.Sin(radian);

            //原圖的寬和高
            int w = b.Width;
            int h = b.Height;
            // W and H form the bounding box of the rotated image: a 100x50 image at 90 degrees
            // gives W = 50 and H = 100.
            int W = (int)(Math.Max(Math.Abs(w * cos - h * sin), Math.Abs(w * cos + h * sin)));
            int H = (int)(Math.Max(Math.Abs(w * sin - h * cos), Math.Abs(w * sin + h * cos)));

            //目標位圖
            Bitmap dsImage = new Bitmap(W, H);
            Graphics g = Graphics.FromImage(dsImage);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            //計算偏移量
            var Offset = new System.Drawing.Point((W - w) / 2, (H - h) / 2);

            //構造影像顯示區域：讓影像的中心點與畫布的中心點對齊
            var rect = new Rectangle(Offset.X, Offset.Y, w, h);
            // The offset can be negative, for example (-25, 25) in the 90-degree case, so the
            // image center sits on the canvas center.
            var center = new System.Drawing.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

            // Translating to the center, rotating, then translating back makes the image turn
            // about its own center rather than the canvas origin.
            g.TranslateTransform(center.X, center.Y);
            // Passing 360 - angle turns the image opposite to the direction RotateTransform uses
            // for a positive angle.
            g.RotateTransform(360 - angle);

            //恢復影像在水平和垂直方向的平移
            g.TranslateTransform(-center.X, -center.Y);
            g.DrawImage(b, rect);

            //重置繪圖的所有變換
            g.ResetTransform();

            g.Save();
            g.Dispose();

            return dsImage;
        }

        private Mat myImagesc(Mat src)
        {
            //ImageScale原型
            double min;
            double max;
            int[] minIdx = new int[] { };
            int[] maxIdx = new int[] { };
            CvInvoke.MinMaxIdx(src, out min, out max, minIdx, maxIdx);
            // The preallocated size swaps rows and columns, but ConvertTo and ApplyColorMap
            // reallocate their outputs to match the source.
            Mat mat = new Mat(src.Cols, src.Rows, DepthType.Cv8U, 1);

            // Scale a and offset -min*a map min to 0 and max to 255: with min 1 and max 255, a is
            // 255/254, so 1 maps to 0 and 255 to 255.
            float a = 255.0F / (float)(max - min);
            src.ConvertTo(mat, DepthType.Cv8U, a, -min * a);

            Mat color_img = new Mat(src.Cols, src.Rows, DepthType.Cv8U, 1);
            CvInvoke.ApplyColorMap(mat, color_img, Emgu.CV.CvEnum.ColorMapType.Jet);
            return color_img;
        }

    }
}
