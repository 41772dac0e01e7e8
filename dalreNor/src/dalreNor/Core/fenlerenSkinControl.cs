/*
 * Loads a skin manifest of key=value lines into a table and answers typed lookups from it. Each
 * lookup expands the {ROOT}, {MODE} and {SCREEN} placeholders with the skin folder, a resolution
 * folder name and VGA or QVGA. The resolution folder is recomputed from the current screen size,
 * falling back to fixed folder names when no folder matches the exact resolution. Colors come
 * either from manifest strings or from a palette image. Icons come from a per-mode folder or a
 * packed .icons file and are registered in Global.Images.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.IO;

namespace dalreNor.Core
{
    public class fenlerenSkinControl
    {
        public event dalreNorEvent OnLoadSkin;

        /// <summary>
        /// Manifest entries, key to raw string, filled by LoadSkinFromFile and by the indexer
        /// setter.
        /// </summary>
        private Hashtable values = new Hashtable();
        /// <summary>
        /// Name of the resolution folder as width_height, e.g. a 240x320 screen gives "240_320".
        /// Used for {MODE}.
        /// </summary>
        private string image_folder = "240_320";
        private string skin_folder = "Skins\\";
        private string screen_mode = "QVGA";
        private Bitmap _colors;

        /// <summary>
        /// Only ever changes from true to false, in Check_Images_Folder. Once false, lookups use
        /// the fixed portrait and landscape names.
        /// </summary>
        private bool exist_images_folder = true;

        private string images_portrait = "240_320";
        private string images_landscape = "320_240";

        /// <summary>
        /// Order matters here: skin_folder must be complete before the manifest is read, and the
        /// folder check runs against that full path.
        /// </summary>
        public fenlerenSkinControl(string skin_name)
        {
            image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
            // Example: app path "\Program Files\App\" with skin "Blue" gives "\Program
            // Files\App\Skins\Blue".
            skin_folder = Global.Config.settings_apppath + skin_folder + skin_name;
            screen_mode = Global.Config.settings_vgamode ? "VGA" : "QVGA";
            LoadSkinFromFile(skin_folder + "\\" + "skin.config");
            try
            {
                // colors.png is read as a palette. getColor(int) takes pixels from its top row. If
                // the file fails to load, _colors stays null.
                // Bitmap files are opened by the native GDI+ library, which takes the host's own
                // path separator only.
                _colors = new Bitmap((skin_folder + "\\" + "colors.png").Replace('\\', Path.DirectorySeparatorChar));
            }
            catch
            {
                // Startup goes on without the palette. getColor(int) then returns Black.
                MessageBox.Show("Скин поврежден. Переустановите, пожалуйста...");
            }

            Check_Images_Folder();
        }

        /// <summary>
        /// Looks for a folder named after the exact resolution. If it is missing, a screen with
        /// either side over 320 falls back to the 480/640 names, and smaller screens to 240/320.
        /// Example: 480x800 with no "480_800" folder uses "480_640" in portrait.
        /// </summary>
        private void Check_Images_Folder()
        {
            if (!Directory.Exists(skin_folder + "\\" + image_folder))
            {
                exist_images_folder = false;
                if (Screen.PrimaryScreen.Bounds.Width > 320 || Screen.PrimaryScreen.Bounds.Height > 320)
                {
                    images_portrait = "480_640";
                    images_landscape = "640_480";
                }
                else
                {
                    images_portrait = "240_320";
                    images_landscape = "320_240";
                }
            }
        }

        /// <summary>
        /// Same choice that the indexer makes on each read, but this also re-runs the folder check.
        /// </summary>
        private void Set_Images_Folder()
        {
            Check_Images_Folder();

            if (exist_images_folder)
            {
                image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
            }
            else
            {
                if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height)
                {
                    image_folder = images_landscape;
                }
                else
                {
                    image_folder = images_portrait;
                }
            }
            

        }
        /// <summary>
        /// Индексатор для доступа к данным манифеста
        /// </summary>
        /// <param name="name">Имя данных</param>
        /// <returns>Расположение и имя файла</returns>
        public string this[string name]
        {
            get 
            {
                // A missing key yields string.Empty rather than null. Each typed getter treats
                // that as "not set".
                object value = values[name];
                if (value != null)
                {
                    string svalue = (string)value;

                    // Recomputed on every read, so a screen rotation changes the folder that
                    // {MODE} expands to.
                    if (exist_images_folder)
                    {
                        image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
                    }
                    else
                    {
                        if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height)
                        {
                            image_folder = images_landscape;
                        }
                        else
                        {
                            image_folder = images_portrait;
                        }
                    }

                    // Example: "{ROOT}\{MODE}\bg.png" on a 320x240 screen without a "320_240"
                    // folder gives "<skin folder>\320_240\bg.png".
                    svalue = svalue.Replace("{ROOT}", skin_folder);
                    svalue = svalue.Replace("{MODE}", image_folder);
                    svalue = svalue.Replace("{SCREEN}", screen_mode);

                    return svalue;
                    
                    
                }
                else
                {
                    return string.Empty;
                }
            }
            // Replaces any existing entry, so setting a key twice never throws.
            set 
            {
                values.Remove(name);
                values.Add(name, value);
            }
        }

        /// <summary>
        /// Reads a pixel from the palette's top row. A missing palette or an index outside its
        /// width returns Black.
        /// </summary>
        public Color getColor(int position)
        {
            if (_colors == null) return Color.Black;
            if (position < 0 || position >= _colors.Width) return Color.Black;
            return _colors.GetPixel(position, 0);
        }

        /// <summary>
        /// An unset key gives White. A set value is passed to Utils.ColorFromString.
        /// </summary>
        public Color getColor(string keyname)
        {
            string value = this[keyname];

            if (value == string.Empty)
                return Color.White;

            return Utils.ColorFromString(value);
        }

        public Color getColor(string keyname, Color DefColor)
        {
            string value = this[keyname];

            if (value == string.Empty)
                return DefColor;

            return Utils.ColorFromString(value);
        }

        /// <summary>
        /// Expects "name,size,style", e.g. "Tahoma,9,Bold" for 9pt bold. A missing key or a value
        /// with other than three parts falls back to Tahoma 8pt regular.
        /// </summary>
        public Font getFont(string keyname)
        {
            string value = this[keyname];
            
            if (value == string.Empty)
                return new Font("Tahoma", 8f, FontStyle.Regular);

            string[] array = value.Split(new char[] { ',' });

            if (array.Length != 3) 
                return new Font("Tahoma", 8f, FontStyle.Regular);
            
            FontStyle style = FontStyle.Regular;
            // Only "Bold" and "Italic" are recognised, matched with exact case. Anything else
            // gives regular.
            switch (array[2])
            {
                case "Bold":
                    style = FontStyle.Bold;
                    break;
                case "Italic":
                    style = FontStyle.Italic;
                    break;
                default:
                    style = FontStyle.Regular;
                    break;            
            }

            // The size goes through double.Parse, so a non-numeric size throws.
            return new Font(array[0], (float)double.Parse(array[1]), style);
        }

        /// <summary>
        /// An unset key gives 0. A non-integer value throws from int.Parse.
        /// </summary>
        public int getIntValue(string keyname)
        {
            string value = this[keyname];

            if (value == string.Empty)
                return 0;

            return int.Parse(value);
        }

        /// <summary>
        /// An empty mode appends the current resolution folder, e.g. key "top" on 240x320 reads
        /// "top_240_320". Otherwise mode is appended as given.
        /// </summary>
        public int getIntValueByModifier(string keyname, string mode)
        {
            Set_Images_Folder();
            if (mode == string.Empty)
            {
                return getIntValue(keyname + "_" + image_folder);
            }
            else
            {
                return getIntValue(keyname + "_" + mode);
            }
        }


        public Bitmap getImage(string keyname)
        {
            string value = this[keyname];

            if (value == string.Empty)
                return null;

            // Returns null when the file is absent. A new Bitmap is built on each call.
            if (File.Exists(value))
                return new Bitmap(value.Replace('\\', Path.DirectorySeparatorChar));
            else
                return null;
        }


        /// <summary>
        /// Overwrites any manifest entry named imagename with a path to imagename.png in the
        /// current resolution folder, then loads it.
        /// </summary>
        public Bitmap getImageI(string imagename)
        {
            this[imagename] = "{ROOT}\\{MODE}\\" + imagename + ".png";
                return getImage(imagename);
        }

        /// <summary>
        /// Reads every file in the folder section_MODE, e.g. "main_QVGA", as an icon. Each is
        /// registered under the prefix (or the section when the prefix is empty), plus "_" and the
        /// file name's part before its first dot in upper case. Example: "inbox.ico" gives
        /// "main_INBOX".
        /// </summary>
        public void LoadIcons_Files(string section, string prefix)
        {
            string[] files = Directory.GetFiles(skin_folder + "\\" + section + "_" + screen_mode, "*.*");
            if (files.Length == 0) { return; }
            
            foreach (string s in files)
            {
                try
                {
                    if (File.Exists(s))
                    {
                        FileInfo fi = new FileInfo(s);
                        Icon ic = new Icon(File.Open(s, FileMode.Open));
                        string[] arr = fi.Name.Split('.');
                        string name = "";
                        if (arr.Length >= 1) { name = arr[0].ToUpper(); }
                        if (prefix == string.Empty) { Global.Images.AddIcon(ic, section + "_" + name); }
                        else { Global.Images.AddIcon(ic, prefix + "_" + name); }
                    }
                }
                catch
                {
                    // A file that fails to load is logged and skipped, and the remaining files are
                    // still read.
                    Global.Config.ALog("ошибка загрузки иконки скина " + s);
                }
            }
        }

        /// <summary>
        /// Reads a packed file with a version byte that must be 1 and an icon count byte, so at
        /// most 255 icons. Each entry holds a name-length byte, an ASCII name, a two-byte length
        /// (high byte first), and the icon bytes. Example: length bytes 0x01 0x2C give 300.
        /// </summary>
        public void LoadIcons(string section, string prefix)
        {
            System.IO.FileStream fs = new System.IO.FileStream(skin_folder + "\\" + section + "_" + screen_mode + ".icons",
                    System.IO.FileMode.Open, System.IO.FileAccess.Read);

            int version = fs.ReadByte();
            if (version != 1) { fs.Close(); return; }
            int icon_cnt = fs.ReadByte();
            for (int i = 0; i < icon_cnt; i++)
            {
                // Имя иконки
                int name_len = fs.ReadByte();
                byte[] name_b = new byte[name_len]; fs.Read(name_b, 0, name_b.Length);
                string name = System.Text.Encoding.ASCII.GetString(name_b, 0, name_b.Length);
                // Иконка
                int icon_len = fs.ReadByte() * 256 + fs.ReadByte();
                // The icon bytes are copied into a MemoryStream that starts at position 0, and the
                // Icon is built from that stream.
                byte[] icon_b = new byte[icon_len]; fs.Read(icon_b, 0, icon_b.Length);
                MemoryStream ms = new MemoryStream();
                ms.Write(icon_b, 0, icon_b.Length);
                ms.Seek(0, SeekOrigin.Begin);
                Icon ic = new Icon(ms);
                ms.Close();
                Global.Images.AddIcon(ic, name);
            }
            fs.Close();
        }

        /// <summary>
        /// При инициализации читает манифест
        /// </summary>
        public void LoadSkinFromFile(string filename)
        {
            // The table is cleared before the file is opened, so an unreadable file leaves no
            // entries and raises no OnLoadSkin.
            values.Clear();
            StreamReader sr;
            string s = null;
            try
            {
                // The file is read as UTF-16 text.
                sr = new StreamReader(filename, Encoding.Unicode);
                s = sr.ReadLine();
            }
            catch (Exception)
            {
                return;
            }

            string[] _params = null;

            while (s != null)
            {
                s = s.Trim();
                // Lines without '=' are ignored. Only the whole line is trimmed, so "a = b" stores
                // key "a " with value " b".
                if (s.IndexOf('=') != -1)
                {
                    _params = s.Split(new char[] { '=' });
                    // The value is everything after the first '=', so "k=x=y" stores "x=y" under
                    // "k". A repeated key keeps the later line.
                    if (_params.Length > 2)
                    {
                        for (int i = 2; i < _params.Length; i++)
                        {
                            _params[1] = _params[1] + "=" + _params[i];
                        }
                    }
                    values.Remove(_params[0]);
                    values.Add(_params[0], _params[1]);
                }
                s = sr.ReadLine();
            }

            sr.Close();

            // Raised after every line is stored, with a null argument.
            if (OnLoadSkin != null)
                OnLoadSkin(null);
        }
    }
}
