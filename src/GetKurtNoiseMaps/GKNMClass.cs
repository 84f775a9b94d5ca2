/*
 * Estimates the local noise variance of an image from the kurtosis of its band-pass filter
 * responses. GetKurtNoiseMaps reads the file into a luma array and builds three 4-point bases.
 * NoiseMap runs on each basis and filters the luma with 15 separable 4×4 kernels. Mean13T turns
 * each response into 13×13 local moments, and a per-pixel fit of kurtosis against inverse variance
 * gives a noise variance, averaged over 4×4 blocks. Nothing is kept between calls.
 */
using System;
using System.Drawing;
using System.Linq;
using MathWorks.MATLAB.NET.Arrays;

namespace GetKurtNoiseMaps
{
    public class GKNMClass
    {
        /// <summary>
        /// 以峰度估計局部雜訊變異數 (Lyu, Pan, Zhang 2014)，
        /// 依序回傳DCT、Haar、隨機濾波器的結果，各為 float[1, H/4, W/4]
        /// </summary>
        public MWArray[] GetKurtNoiseMaps(int numArgsOut, MWArray imagePath)
        {
            double[,] Y;
            using (Bitmap bmp = new Bitmap(imagePath.ToString()))
            {
                Y = new double[bmp.Height, bmp.Width];
                for (int i = 0; i < bmp.Height; i++)
                {
                    for (int j = 0; j < bmp.Width; j++)
                    {
                        Color c = bmp.GetPixel(j, i);
                        // BT.601 studio-range luma: black gives 16 and white gives 16 + 219 = 235.
                        Y[i, j] = 16 + (65.481 * c.R + 128.553 * c.G + 24.966 * c.B) / 255;
                    }
                }
            }

            //一維基底：DCT、Haar、固定種子的隨機向量
            double h = 0.5, s = Math.Sqrt(0.5);
            double[][][] bases = new double[3][][];
            bases[0] = new double[4][];
            bases[1] = new double[][] { new[] { h, h, h, h }, new[] { h, h, -h, -h }, new[] { s, -s, 0, 0 }, new[] { 0, 0, s, -s } };
            bases[2] = new double[4][];
            Random rnd = new Random(1);
            for (int r = 0; r < 4; r++)
            {
                // Orthonormal DCT-II rows: row 0 is 0.5 in every entry (s·s), and each other row
                // is s·cos(...), so every row has unit length.
                bases[0][r] = Enumerable.Range(0, 4).Select(x => s * Math.Cos(Math.PI * (2 * x + 1) * r / 8) * (r == 0 ? s : 1)).ToArray();
                //高斯亂數，減去平均後正規化為單位長度
                double[] g = new double[4].Select(v => Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble())).ToArray();
                double mean = g.Average(), norm = Math.Sqrt(g.Sum(v => (v - mean) * (v - mean)));
                bases[2][r] = g.Select(v => (v - mean) / norm).ToArray();
            }

            // At most three maps come back: numArgsOut 2 gives only the DCT and Haar maps.
            MWArray[] ret = new MWArray[Math.Min(numArgsOut, 3)];
            for (int f = 0; f < ret.Length; f++)
            {
                ret[f] = new MWArray(NoiseMap(Y, bases[f]));
            }
            return ret;
        }

        private static float[,,] NoiseMap(double[,] Y, double[][] T)
        {
            int H = Y.GetLength(0), W = Y.GetLength(1);
            //15個濾波器的 √K、1/V、1/V²、√K/V 平均
            double[,,] acc = new double[4, H, W];
            // Kernel p takes basis row p/4 vertically and row p%4 horizontally. Pairing row 0 with
            // itself is skipped; for the DCT and Haar bases that is the flat averaging kernel. The
            // 15 kernels that remain explain the division by 15 below.
            for (int p = 1; p < 16; p++)
            {
                double[][,] m = { new double[H, W], new double[H, W], new double[H, W], new double[H, W] };
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        //與 T[p/4]ᵀ·T[p%4] 做 same 摺積，外圍補零
                        double ch = 0;
                        for (int u = 0; u < 4; u++)
                        {
                            for (int v = 0; v < 4; v++)
                            {
                                // Indices run backward, as in a true convolution: u = 0 reads row
                                // y+2 and u = 3 reads row y−1.
                                int yy = y + 2 - u, xx = x + 2 - v;
                                if (yy >= 0 && yy < H && xx >= 0 && xx < W)
                                {
                                    ch += Y[yy, xx] * T[p / 4][u] * T[p % 4][v];
                                }
                            }
                        }
                        for (int q = 0; q < 4; q++)
                        {
                            m[q][y, x] = Math.Pow(ch, q + 1);
                        }
                    }
                }
                for (int q = 0; q < 4; q++)
                {
                    // The first pass averages along rows and transposes; the second averages the
                    // original columns and transposes back, so m[q] is H×W again.
                    m[q] = Mean13T(Mean13T(m[q]));
                }
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        double m1 = m[0][y, x], m2 = m[1][y, x], m3 = m[2][y, x], m4 = m[3][y, x];
                        // Every basis row past row 0 sums to zero, and the random rows are
                        // mean-removed. A flat interior therefore gives V = 0, an infinite 1/V and
                        // NaN for K; the replacement step further on catches these.
                        double V = m2 - m1 * m1;
                        // The numerator is the central fourth moment expanded in raw moments.
                        // Dividing by V² and subtracting 3 gives excess kurtosis, and negatives
                        // are clamped to 0 before the square root.
                        double K = (m4 - 4 * m1 * m3 + 6 * m1 * m1 * m2 - 3 * m1 * m1 * m1 * m1) / (V * V) - 3;
                        double sk = Math.Sqrt(K < 0 ? 0 : K);
                        acc[0, y, x] += sk / 15;
                        acc[1, y, x] += 1 / V / 15;
                        acc[2, y, x] += 1 / (V * V) / 15;
                        acc[3, y, x] += sk / V / 15;
                    }
                }
            }

            double[] sqrtKappa = new double[H * W];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    double b = acc[1, y, x], c = acc[2, y, x];
                    // This is a least-squares fit of √K_k ≈ α + β/V_k over the 15 kernels. The
                    // intercept α = (a0·c − b·a3)/(c − b²) is the kurtosis the image would have
                    // without noise.
                    sqrtKappa[y * W + x] = (acc[0, y, x] * c - b * acc[3, y, x]) / (c - b * b);
                }
            }
            double[] sorted = (double[])sqrtKappa.Clone();
            Array.Sort(sorted);
            // Middle two of the sorted values: 4 pixels average indices 1 and 2, while 5 pixels
            // use index 2 twice.
            double median = (sorted[(H * W - 1) / 2] + sorted[H * W / 2]) / 2;

            //雜訊變異數縮成 H/4 × W/4，4×4區塊平均
            float[] est = new float[H / 4 * (W / 4)];
            // Rows and columns past the last multiple of 4 are dropped: H = 130 uses rows 0..127
            // and gives 32 output rows.
            for (int y = 0; y < H / 4 * 4; y++)
            {
                for (int x = 0; x < W / 4 * 4; x++)
                {
                    double sk = sqrtKappa[y * W + x], b = acc[1, y, x];
                    // The noise variance is −β/α, rewritten with β = (a0 − α)/b.
                    double sigma2 = (1 - acc[0, y, x] / sk) / b;
                    if (sk == 0 || sk < median || sigma2 < 0)
                    {
                        // The fallback 1/b is the harmonic mean of the 15 local response
                        // variances.
                        sigma2 = 1 / b;
                    }
                    est[y / 4 * (W / 4) + x / 4] += (float)(sigma2 / 16);
                }
            }

            //無法估計的值 (≤0.001 或非有限數) 以其餘的平均代替
            Func<float, bool> ok = v => v > 0.001 && v < float.PositiveInfinity;
            // NaN fails both comparisons in ok. If no entry passes, or the image is under 4 pixels
            // on a side, Average gets an empty sequence and throws InvalidOperationException.
            float others = (float)est.Where(ok).Average();
            float[,,] map = new float[1, H / 4, W / 4];
            for (int i = 0; i < est.Length; i++)
            {
                map[0, i / (W / 4), i % (W / 4)] = ok(est[i]) ? est[i] : others;
            }
            return map;
        }

        //沿每列做13點移動平均 (半徑6，邊界鏡射)，輸出轉置，呼叫兩次即得13×13視窗平均
        private static double[,] Mean13T(double[,] a)
        {
            int H = a.GetLength(0), W = a.GetLength(1);
            double[,] o = new double[W, H];
            for (int y = 0; y < H; y++)
            {
                double sum = 0;
                // The first window covers columns −6..6, centred on column 0; each step adds
                // column x+7 and drops x−6, giving the window for x+1.
                for (int x = -6; x <= 6; x++)
                {
                    sum += a[y, Mirror(x, W)];
                }
                for (int x = 0; x < W; x++)
                {
                    o[x, y] = sum / 13;
                    sum += a[y, Mirror(x + 7, W)] - a[y, Mirror(x - 6, W)];
                }
            }
            return o;
        }

        private static int Mirror(int i, int n)
        {
            // Edge samples repeat once: −1→0, −6→5 and n→n−1. Indices are reflected only once, so
            // n must be at least 7; with n = 6, the index 12 gives −1.
            return i < 0 ? -i - 1 : i >= n ? 2 * n - i - 1 : i;
        }
    }
}
