/*
 * Turns inline codes in item text into image blocks for the text layout. The base LayoutText calls
 * MatchImage at each position that is not a tag, space or line break, and skips as many characters
 * as it returns. "*IMG" codes are parsed with ReadNumber. Smiley codes come from static tables
 * that LoadSmileys rebuilds only when the configured list string changes. IconSize gives the cell
 * edge for both kinds of image.
 */
using System;
using System.Drawing;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Text item with inline images. "*IMGx,y" shows cell (x,y) of the view's Images strip, whose
    /// cells are ImagesHeight square (or the strip height divided by images_rows when that is
    /// set). The smiley codes of the settings_smileys list ("code index" pairs, '_' standing for a
    /// space) show cell index of the one-row smiley strip, animated from the smiley's animation
    /// when there is one.
    /// </summary>
    public class fenlerenViewTemplateStringSmileys : fenlerenViewTemplateString
    {
        public int ImagesHeight = 16;
        public int images_rows = 0;
        protected bool use_smileys = true;

        private static string smileys_source = null;
        private static string[] smiley_codes;
        private static int[] smiley_indexes;

        public fenlerenViewTemplateStringSmileys()
        {
        }

        protected int IconSize(fenlerenViewFontCollection fonts)
        {
            // With rows set and a strip loaded, the cell edge is the strip height divided by the
            // row count; for example, a 64 pixel strip with 4 rows gives 16.
            if (images_rows > 0 && fonts.Images != null)
                return fonts.Images.Height / images_rows;
            return ImagesHeight;
        }

        protected override int MatchImage(string text, int pos, fenlerenViewFontCollection fonts, out fenlerenViewBlock img)
        {
            img = null;
            if (string.CompareOrdinal(text, pos, "*IMG", 0, 4) == 0)
            {
                int p = pos + 4;
                int x = ReadNumber(text, ref p);
                // A missing x, a missing comma or a missing y returns 0, so the text stays as
                // literal characters. With a 16 pixel cell, "*IMG3,2" gives the source cell (48,
                // 32, 16, 16) and consumes 7 characters.
                if (x < 0 || p >= text.Length || text[p] != ',') return 0;
                p++;
                int y = ReadNumber(text, ref p);
                if (y < 0) return 0;
                int s = IconSize(fonts);
                img = NewImage(new Rectangle(x * s, y * s, s, s), text.Substring(pos, p - pos));
                return p - pos;
            }
            // fenlerenViewTemplateColumn clears use_smileys, so tree rows never match smileys;
            // "*IMG" codes still work there.
            if (!use_smileys || Global.Config == null || !Global.Config.settings_smileys_enabled) return 0;
            LoadSmileys(Global.Config.settings_smileys);
            // The first match wins, and because the codes are sorted longest first, the longest
            // matching code is taken.
            for (int k = 0; k < smiley_codes.Length; k++)
            {
                string code = smiley_codes[k];
                if (string.CompareOrdinal(text, pos, code, 0, code.Length) != 0) continue;
                int n = smiley_indexes[k];
                int s = IconSize(fonts);
                img = NewImage(new Rectangle(n * s, 0, s, s), code);
                fenlerenAnimatedSmile sm = Global.Config.animated_smileys[n];
                if (sm != null && sm.smiley != null)
                {
                    img.CustomSmile = sm.smiley;
                    img.FrameWidth = sm.Width;
                    img.FrameHeight = sm.Height;
                    img.TotalFrames = sm.FramesCount;
                    img.FramesTiming = sm.FramesTiming;
                    img.MaxWorkCycles = sm.MaxWorkCycles;
                    // The animation starts on the timing of its first frame.
                    img.CurrentFrameTime = sm.FramesTiming[0];
                }
                return code.Length;
            }
            return 0;
        }

        private static int ReadNumber(string text, ref int p)
        {
            int start = p;
            int v = 0;
            while (p < text.Length && char.IsDigit(text[p]))
            {
                v = v * 10 + (text[p] - '0');
                p++;
            }
            // Returns -1 when no digit was read; p is then unchanged.
            return p > start ? v : -1;
        }

        /// <summary>
        /// Parses the smiley list once per setting value, longest codes first so that ":-)" wins over
        /// ":-" prefixes.
        /// </summary>
        private static void LoadSmileys(string list)
        {
            // This is a reference check: the same string instance skips parsing, while an equal
            // but new string is parsed again.
            if ((object)list == (object)smileys_source) return;
            string[] parts = list.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An odd trailing entry has no index and is dropped; ":-) 3 :) 1" gives two codes.
            int count = parts.Length / 2;
            int[] lengths = new int[count];
            int[] order = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Lengths are negated so that the ascending sort puts the longest codes first. The
                // sort moves order along with the keys, and codes of equal length end up in any
                // order.
                lengths[i] = -parts[i * 2].Length;
                order[i] = i;
            }
            Array.Sort(lengths, order);
            string[] codes = new string[count];
            int[] indexes = new int[count];
            for (int i = 0; i < count; i++)
            {
                codes[i] = parts[order[i] * 2].Replace('_', ' ');
                indexes[i] = Convert.ToInt32(parts[order[i] * 2 + 1]);
            }
            // The tables and the source are assigned only after every index has converted. A
            // non-numeric index throws before this point, which keeps the old tables and makes the
            // next call parse the list again.
            smiley_codes = codes;
            smiley_indexes = indexes;
            smileys_source = list;
        }
    }
}
