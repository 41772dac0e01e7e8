using System;
using dalreNor.Core;

namespace dalreNor
{
    public class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Global.InitCore();
        }
    }
}
