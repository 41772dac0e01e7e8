using System;
using System.Drawing;
using System.Collections;

namespace ExtControls
{
    /// <summary>
    /// The smileys a ChatControl knows: for each one its text, image index and size, and for an
    /// animated one the period of each frame. The owner paints the images through OnPaintImage.
    /// </summary>
    public class ChatSmilesData
    {
        public delegate void OnPaintImageD(Graphics g, int index, int x, int y, int width, int height, int frame_index);

        public OnPaintImageD OnPaintImage;

        private ArrayList texts = new ArrayList();
        private ArrayList indexes = new ArrayList();
        private ArrayList sizes = new ArrayList();
        private ArrayList periods = new ArrayList();

        public ChatSmilesData()
        {
        }

        public void Clear()
        {
            texts.Clear();
            indexes.Clear();
            sizes.Clear();
            periods.Clear();
        }

        public void AddCorr(string text, int index, int width, int height)
        {
            texts.Add(text);
            indexes.Add(index);
            sizes.Add(new Size(width, height));
            periods.Add(new ArrayList());
        }

        /// <summary>
        /// Adds one frame period (ms) to the smiley added last.
        /// </summary>
        public void AddPeriod(int ms)
        {
            ((ArrayList)periods[periods.Count - 1]).Add(ms);
        }

        public bool Animated
        {
            get
            {
                foreach (ArrayList list in periods)
                    if (list.Count > 1)
                        return true;
                return false;
            }
        }

        public string GetText(int n)
        {
            return (string)texts[n];
        }

        public Size GetSize(int n)
        {
            return (Size)sizes[n];
        }

        /// <summary>
        /// The smiley whose text starts at pos in str, the longest when several match ("O:-)"
        /// before ":-)"); -1 if none.
        /// </summary>
        public int Find(string str, int pos)
        {
            int found = -1;
            int found_len = 0;

            for (int i = 0; i < texts.Count; i++)
            {
                string t = (string)texts[i];
                if (t.Length > found_len && pos + t.Length <= str.Length && string.CompareOrdinal(str, pos, t, 0, t.Length) == 0)
                {
                    found = i;
                    found_len = t.Length;
                }
            }
            return found;
        }

        /// <summary>
        /// The frame shown at the given time (ms): the periods are run through in a loop, so with
        /// periods 500 and 300 the time 600 falls in frame 1.
        /// </summary>
        public int GetFrame(int n, int time)
        {
            ArrayList list = (ArrayList)periods[n];
            int total = 0;

            foreach (int p in list)
                total += p;
            if (total <= 0)
                return 0;

            int t = (int)((uint)time % (uint)total);
            for (int i = 0; i < list.Count; i++)
            {
                t -= (int)list[i];
                if (t < 0)
                    return i;
            }
            return 0;
        }

        public void Paint(Graphics g, int n, int x, int y, int time)
        {
            if (OnPaintImage == null)
                return;
            Size sz = (Size)sizes[n];
            OnPaintImage(g, (int)indexes[n], x, y, sz.Width, sz.Height, GetFrame(n, time));
        }
    }
}
