using System;
using System.Collections;
using System.Drawing;
using System.IO;

namespace dalreNor.Core
{
    /// <summary>
    /// Animations by number; a number without one gives null. LoadConfig reads smileys.config,
    /// one animation a line: "number file frames timing[,timing...] [cycles]", the file relative
    /// to the config's folder, e.g. "1 Skins\default\smileys_anim.png 2 5,5". Lines starting
    /// with "//" and lines that do not parse are skipped; a missing file loads nothing.
    /// </summary>
    public class fenlerenAnimationCollection
    {
        private Hashtable items = new Hashtable();

        public fenlerenAnimatedSmile this[int index]
        {
            get { return (fenlerenAnimatedSmile)items[index]; }
            set { items[index] = value; }
        }

        public void LoadConfig(string path)
        {
            if (!File.Exists(path)) return;
            // The folder keeps its trailing separator; with no separator in path, LastIndexOfAny
            // gives -1 and the folder is empty.
            string folder = path.Substring(0, path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            // One Bitmap per file name, shared by every line that names that sheet.
            Hashtable bitmaps = new Hashtable();
            StreamReader sr = new StreamReader(path);
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] p = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 4 || p[0].StartsWith("//")) continue;
                    try
                    {
                        Bitmap bmp = (Bitmap)bitmaps[p[1]];
                        if (bmp == null)
                        {
                            bmp = new Bitmap((folder + p[1]).Replace('\\', Path.DirectorySeparatorChar));
                            bitmaps[p[1]] = bmp;
                        }
                        fenlerenAnimatedSmile s = new fenlerenAnimatedSmile();
                        s.smiley = bmp;
                        s.FramesCount = Convert.ToInt32(p[2]);
                        string[] t = p[3].Split(',');
                        s.FramesTiming = new byte[s.FramesCount];
                        for (int i = 0; i < s.FramesCount; i++)
                            s.FramesTiming[i] = Convert.ToByte(t[Math.Min(i, t.Length - 1)]);
                        if (p.Length > 4) s.MaxWorkCycles = Convert.ToInt32(p[4]);
                        // The sheet is split evenly: 64 px wide with 4 frames gives 16 px per
                        // frame; 0 frames fails the line.
                        s.Width = bmp.Width / s.FramesCount;
                        s.Height = bmp.Height;
                        // A repeated number replaces the earlier animation.
                        this[Convert.ToInt32(p[0])] = s;
                    }
                    catch (Exception e)
                    {
                        Global.Config.ALog("smileys.config: " + line + " : " + e.Message);
                    }
                }
            }
            finally
            {
                sr.Close();
            }
        }
    }
}
