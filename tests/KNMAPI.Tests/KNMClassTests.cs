/*
 * xUnit tests that call KNMClass.Process. One passes a missing file, and two pass generated
 * 128×128 grey images. Each generated image must give three 32×32 maps, a quarter of its size per
 * side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GKNMAPI;
using Xunit;

namespace KNMAPI.Tests
{
    public class KNMClassTests
    {
        [Fact]
        public void MissingImageGivesNoMaps()
        {
            Assert.Empty(new KNMClass().Process(Path.Combine(Path.GetTempPath(), "no-such-image.png")));
        }

        [Fact]
        public void NoisierHalfIsRedder()
        {
            List<Bitmap> maps = new KNMClass().Process(MakeImage(false));
            Assert.Equal(3, maps.Count);
            foreach (Bitmap map in maps)
            {
                Assert.Equal(new Size(32, 32), map.Size);
                double[] left = RedBlueShares(map, 0), right = RedBlueShares(map, 16);
                // The right half has five times the noise, so its map columns must carry more red
                // and less blue than the left.
                Assert.True(right[0] > left[0] && left[1] > right[1]);
            }
        }

        [Fact]
        public void FlatPatchStillGivesMaps()
        {
            List<Bitmap> maps = new KNMClass().Process(MakeImage(true));
            Assert.Equal(3, maps.Count);
            foreach (Bitmap map in maps)
            {
                // The flat quarter must not turn a whole map into a single colour.
                Assert.True(Enumerable.Range(0, 32 * 32).Select(i => map.GetPixel(i % 32, i / 32)).Distinct().Count() > 1);
            }
        }

        //16×16隨機灰階區塊，左半雜訊σ2、右半σ10；flat 時左上四分之一為無雜訊的平坦灰
        private static string MakeImage(bool flat)
        {
            // Each pixel draws noise even inside the flat quarter, so the noise sequence is the
            // same whether or not flat is set.
            Random rnd = new Random(7);
            Bitmap bmp = new Bitmap(128, 128);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    double noise = Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                    // Seeding by block gives each 16×16 block one grey level from 40 to 200; an
                    // upper bound of 201 is exclusive.
                    int v = flat && x < 64 && y < 64 ? 128 : (int)Math.Round(new Random(y / 16 * 8 + x / 16).Next(40, 201) + noise * (x < 64 ? 2 : 10));
                    v = Math.Max(0, Math.Min(255, v));
                    bmp.SetPixel(x, y, Color.FromArgb(v, v, v));
                }
            }
            // Both image tests write to this same temporary file, overwriting it each time.
            string path = Path.Combine(Path.GetTempPath(), "knmapi-test.png");
            bmp.Save(path);
            return path;
        }

        //半邊的紅、藍佔 R+G+B 的比例；Jet 的藍在中低值仍上升，故比較比例
        private static double[] RedBlueShares(Bitmap map, int x0)
        {
            double r = 0, g = 0, b = 0;
            for (int y = 0; y < 32; y++)
            {
                for (int x = x0; x < x0 + 16; x++)
                {
                    Color c = map.GetPixel(x, y);
                    r += c.R;
                    g += c.G;
                    b += c.B;
                }
            }
            // Shares of R+G+B, so brightness differences between the halves cancel out.
            return new[] { r / (r + g + b), b / (r + g + b) };
        }
    }
}
