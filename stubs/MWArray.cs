//代替 MATLAB Runtime 的 MWArray：包住字串或 System.Array
using System;

namespace MathWorks.MATLAB.NET.Arrays
{
    public class MWArray
    {
        private object value;

        /// <summary>
        /// The real MWArray is abstract; this stub wraps any object directly.
        /// </summary>
        public MWArray(object value)
        {
            this.value = value;
        }

        public static explicit operator MWArray(string text)
        {
            return new MWArray(text);
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public Array ToArray()
        {
            return (Array)value;
        }
    }
}
