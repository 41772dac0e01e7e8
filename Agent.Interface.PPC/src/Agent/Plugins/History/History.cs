/*
 * Reads stored message text by number from two files named after uin: an index of fixed 8-byte
 * records and a text file those records point into. The constructor opens both files read-only and
 * counts the records. The indexer decodes an offset and a length from one record, reads that span
 * of the text file and decodes it. If either file fails to open, the object stays closed and
 * lookups return null.
 */
using System;
using System.IO;
using System.Text;
using static dalreNor.Core.Global;

namespace Agent.Plugins.History
{
    public class History
    {
        private FileStream hist, indx;
        private int count;
        private bool h_opened;

        public History(string uin)
        {
            try
            {
                hist = new FileStream(Config.GetAbsolutePath(Config.settings_HistoryPath) + uin + ".txt", FileMode.Open, FileAccess.Read);
                indx = new FileStream(Config.GetAbsolutePath(Config.settings_HistoryPath) + uin + ".idx", FileMode.Open, FileAccess.Read);
                // Each record is 8 bytes, so an 80-byte index gives 10 entries.
                count = (int)(indx.Length / 8);
                h_opened = true;
            }
            catch { }
        }

        public int Count { get { return count; } }

        public string this[int index]
        {
            get
            {
                if (index >= count) return null;
                if (!h_opened) return null;
                long _idx = ReadOffset(index);
                // ReadOffset leaves the index stream just past the offset, so this reads the
                // record's second 4 bytes as the length, less 2.
                long _len = ReadData() - 2;
                hist.Seek(_idx, SeekOrigin.Begin);
                byte[] b = new byte[_len];
                hist.Read(b, 0, b.Length);
                String _data = "";
                if (Config.ReadBoolValue("history_utf8history", false))
                {
                    byte[] b2 = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, b);
                    _data = Encoding.Unicode.GetString(b2, 0, b2.Length);
                }
                else
                {
                    byte[] b2 = Encoding.Convert(Encoding.GetEncoding(Config.settings_codepage), Encoding.Unicode, b);
                    _data = Encoding.Unicode.GetString(b2, 0, b2.Length);
                }
                return _data;
            }
        }

        private long ReadOffset(int index)
        {
            indx.Seek(index * 8, SeekOrigin.Begin);
            return ReadData();
        }

        private long ReadSize(int index)
        {
            indx.Seek(index * 8 + 4, SeekOrigin.Begin);
            return ReadData();
        }

        /// <summary>
        /// Combines four bytes, most significant first: 00 00 01 2C gives 0*65536 + 300 = 300.
        /// </summary>
        private long ReadData()
        {
            long val = 0;
            int a = 0;
            int b = 0;
            byte t;
            t = (byte)indx.ReadByte();
            b = t * 256;
            t = (byte)indx.ReadByte();
            b += t;
            t = (byte)indx.ReadByte();
            a = t * 256;
            t = (byte)indx.ReadByte();
            a += t;
            val = b * 65536 + a;
            return val;
        }

        public void CloseHistory()
        {
            if (hist != null)
                hist.Close();
            if (indx != null)
                indx.Close();
        }
    }
}
