using System;
using System.Runtime.InteropServices;
using System.Threading;
using OpenNETCF.WindowsCE.Forms;
using dalreNor.Core;

namespace Agent.Plugins.Vibrate
{
    /// <summary>
    /// This class provides functionality for vibrate on Pocket PC
    /// </summary>
    public class Vibration
    {
        /// <summary>
        /// Pattern tokens, shared with the worker thread; replaced only when no pattern is playing.
        /// </summary>
        string[] _vdata;
        Thread trd;

        /// <summary>
        /// Set once the worker starts and cleared when it ends, so only one pattern plays at a
        /// time.
        /// </summary>
        bool _vibrating;

        [DllImport("aygshell.dll", EntryPoint = "SndPlaySync", SetLastError = true)]
        static extern uint SndPlaySync(string pszSoundFile, int dwFlags);

        int _led = 1;

        public Vibration()
	    {
	    }
        /// <summary>
        /// Starts vibration
        /// </summary>
        /// <param name="vdata">String which set vibration like: v100 p100 v400</param>
        /// <param name="led">0 - Toshiba Led, 1-Led(Numbers), 2 - Use Milliseconds & vibrate system sound</param>
        public void Vibrate(string vdata, int led)
        {
            // A request made while a pattern is still playing is dropped, not queued.
            if(_vibrating)
                return;

            _led = led;
            if(vdata==String.Empty)
                return;
            _vdata = vdata.Split(' ');

            if (_vdata.Length > 0)
            {
                trd = new Thread(new ThreadStart(StartVibration));
                _vibrating = true;
                trd.Start();
            }
        }
        /// <summary>
        /// Runs on the worker thread. It clears _vibrating at the end so the next message can start
        /// a pattern.
        /// </summary>
        void StartVibration()
        {
            // In modes 0, 1 and 6 the mode number is also the LED index. Mode 2 plays the system
            // vibrate sound once and ignores the pattern.
            switch (_led)
            {
                case 0:
                    vibrate_led(); break;
                case 1:
                    vibrate_led(); break;
                case 2:
                    SndPlaySync("*vibrate*",0);  break;
                case 6:
                    vibrate_led(); break;
            }

            lock (this)
            {
                _vibrating = false;
            }
        }
        
        void vibrate_led()
        {
            Led l=new Led();
            int msec;
            
            foreach (string val in _vdata)
            {
                // Each token is a letter followed by milliseconds. An empty token (from a double
                // or trailing space) or a lone letter is skipped; other non-digits after the
                // letter make Convert.ToInt32 throw.
                if (val.Length < 2)
                    continue;
                msec = Convert.ToInt32(val.Substring(1));

                // "v200" turns the LED on for 200 ms and "p200" turns it off for 200 ms. Any other
                // letter only waits.
                if (val[0] == 'v')
                {
                    l.SetLedStatus(_led, Led.LedState.On);
                }
                if (val[0] == 'p')
                {
                    l.SetLedStatus(_led, Led.LedState.Off);
                }

                Thread.Sleep(msec);
            }
            // The LED always ends up off, whatever the last token was.
            l.SetLedStatus(_led, Led.LedState.Off);
        }
    }
}
