/*
 * Prints what KNMClass reports about its flags, parameter ranges and chart count, then runs
 * Process on each image path given after args[0]. Every bitmap it returns is saved as a PNG in the
 * folder named by args[0].
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using GKNMAPI;

namespace Host
{
    //範例主程式：代替影像分析主程式載入 KNMClass，處理影像並存檔
    class Program
    {
        static void Main(string[] args)
        {
            KNMClass knm = new KNMClass();
            Console.WriteLine("isHaveProgressBar: " + knm.isHaveProgressBar);
            Console.WriteLine("isHaveParameter: " + knm.isHaveParameter);
            Console.WriteLine("isHaveChart: " + knm.isHaveChart);
            for (int i = 0; i < knm.parameterNamesList.Length; i++)
            {
                // The index runs over parameterNamesList, so the min, default and max lists must
                // be at least as long as the names list.
                Console.WriteLine("{0}: min {1}, default {2}, max {3}", knm.parameterNamesList[i], knm.parameterMinList[i], knm.defaultParameterList[i], knm.parameterMaxList[i]);
            }
            Console.WriteLine("GetChartNo: " + knm.GetChartNo());

            // args[0] is the output folder and must be given, or this line throws; CreateDirectory
            // does nothing if the folder already exists.
            Directory.CreateDirectory(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                var maps = knm.Process(args[i]);
                if (maps.Count == 0)
                {
                    Console.WriteLine(args[i] + ": no maps");
                }
                for (int n = 0; n < maps.Count; n++)
                {
                    // Map numbers start at 1, so for photo.jpg the second map is saved as
                    // photo_2.png in the output folder.
                    string file = Path.Combine(args[0], Path.GetFileNameWithoutExtension(args[i]) + "_" + (n + 1) + ".png");
                    maps[n].Save(file, ImageFormat.Png);
                    Console.WriteLine("wrote " + file);
                }
            }
        }
    }
}
