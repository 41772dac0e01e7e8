// Stand-in for OpenNETCF.WindowsCE.Forms.Led: the handheld's notification LEDs and vibrator.
// This host has neither; the stand-in keeps the state each LED was last set to.
using System;
using System.Collections;

namespace OpenNETCF.WindowsCE.Forms
{
    public class Led
    {
        public enum LedState
        {
            Off = 0,
            On = 1,
            Blink = 2
        }

        private Hashtable states = new Hashtable();

        public Led()
        {
        }

        public void SetLedStatus(int led, LedState newState)
        {
            states[led] = newState;
        }
    }
}
