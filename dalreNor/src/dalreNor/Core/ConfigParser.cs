/*
 * Keeps the application's settings in public fields plus a string-keyed store of "plugins_"
 * prefixed values. It reads and writes them as UTF-16 key=value lines in a file beside the
 * executable, and it also loads the language string table. The constructor finds the application
 * directory and hashes the device ID into a 16-byte key, which later encrypts any stored value
 * whose key mentions a password. Load must run after construction: it writes a first-run file with
 * locale-based defaults or replays each saved line through SetField, then loads language strings,
 * skin, smileys and session stamps. Save writes only after a change has been marked, and logging
 * appends to a text file only when debug logging is on.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Agent.Controls;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using OpenNETCF.Win32;
using dalreNor.Controls;
using System.Globalization;
using System.Windows.Forms;

namespace dalreNor.Core
{
  public class ConfigParser
  {
      private string DeviceID = "";

      /// <summary>
      /// Maps language keys to translated text; filled by the LoadLangDataFile variants and read
      /// through GetLangValue.
      /// </summary>
      private Hashtable lang_data = new Hashtable();
      /// <summary>
      /// Every key here carries the "plugins_" prefix, whether written by the indexer or restored
      /// by SetField; Save writes all of them except keys starting with "plugins_!".
      /// </summary>
      private Hashtable plugin_settings = new Hashtable();

      /// <summary>
      /// Static, so ALog writes from every instance are serialised on one lock.
      /// </summary>
      private static object lockFlag = new object();
      private object LogLockObject = new object();
      public fenlerenAnimationCollection animated_smileys = new fenlerenAnimationCollection();

      /// <summary>
      /// Joined directly to settings_apppath, which is why the constructor leaves that path ending
      /// in a backslash.
      /// </summary>
      private string cfgName = "MobileAgent.config";
      public string settings_apppath = "";
      /// <summary>
      /// Stays true when Load finds no config file and writes the defaults instead.
      /// </summary>
      public bool isFirstRun = true;

      /// <summary>
      /// Fields tagged gsIncludeInConfig are the ones Save writes as name=value lines; SetField
      /// matches lines back to fields by name when Load runs.
      /// </summary>
      [gsIncludeInConfig]
      public string current_skin = "default";

      /// <summary>
      /// The constructor first sets this to the application directory; a saved value replaces it
      /// during Load.
      /// </summary>
      [gsConfigDisplayName("[s]logpath")]
      [gsIncludeInConfig]
      public string settings_LogPath = "";

      /// <summary>
      /// Gates both Log and ALog; while false, nothing reaches the log file.
      /// </summary>
      [gsConfigDisplayName("[s]logpackets")]
      [gsIncludeInConfig]
      public bool settings_WriteDebugLog = false;
      
      [gsIncludeInConfig]
      [gsConfigDisplayName("[s]historypath")]
      public string settings_HistoryPath = "History";
      /// <summary>
      /// Not saved; Load sets it from the screen width and the interface_force_qvgamode setting on
      /// every start.
      /// </summary>
      public bool settings_vgamode = false;

      [gsConfigDisplayName("[s]switchtoinc")]
      [gsIncludeInConfig]
      public bool settings_SwitchToIncMsg = false;

      public bool LangLoad = false;
      public bool last_hide_offline = false;
      public UInt64 settings_max_contact_id = 0;

      [gsIncludeInConfig]
      public string settings_contactsdb = "";
      /// <summary>
      /// Default in hours; GetDeviceTimeZone overwrites it from the device bias.
      /// </summary>
      public int settings_GMTOffset = 2;

      /// <summary>
      /// ALog encodes log text with this code page; Load may replace it from the system default or
      /// the language file.
      /// </summary>
      [gsIncludeInConfig]
      public int settings_codepage = 1251;

      [gsIncludeInConfig]
      [gsConfigDisplayName("[s]useimagesintabcaption")]
      public bool settings_useimagesintabcaption = true;

      /// <summary>
      /// Space-separated tokens, each followed by a number, written and restored as one string.
      /// </summary>
      [gsIncludeInConfig]
      public string settings_smileys = "O:-) 0 O=) 0 :-) 1 :) 1 =) 1 :-( 2 :( 2 ;( 2 :-P 3 :-D 4 :-[ 5 =-O 6 :'( 7 *CRAZY* 8 *DANCE* 9 ]:-> 10 [:-} 11 :-| 12 *THUMBS_UP* 13 *ROFL* 14 *DONT_KNOW* 15 :-! 16 8-) 17 *DRINK* 18 @}->-- 19 :-* 20 *IN_LOVE* 21 *JOKINGLY* 22 *NO* 23 *PARDON* 24 *ROLLEYES* 25 *SCRATCH* 26 *SHOUT* 27 %) 28 ;-) 29 *YAHOO* 30";
      [gsIncludeInConfig]
      public bool settings_smileys_enabled = true;
      /// <summary>
      /// Space-separated file names, stored as a single string.
      /// </summary>
      [gsIncludeInConfig]
      public string settings_disabledplugins = "Agent.Plugins.ScreenOff.dll Agent.Plugins.KeepAlive.dll Agent.Plugins.OnlyCLMessages.dll Agent.Plugins.Vibrate.dll";

      public System.Drawing.Bitmap smileys = null;

      public int settings_last_pck_counter = 0;
      public int settings_last_pck_downtime = 0;
      public ushort settings_autostatus_set = 1;
      public Color incomingColor = Color.PaleGreen;
      public Color outgoingColor = Color.MistyRose;

      /// <summary>
      /// Seven colours, indexed by position.
      /// </summary>
      public Color[] status_colors = {Color.LightPink,Color.LightGreen,Color.MistyRose,Color.LightGray,Color.LightGray,Color.Pink,Color.Gainsboro};

      public fenlerenSkinControl SkinData;
      private static ConfigParser instance;
      /// <summary>
      /// Set by the indexer setter and cleared by Save; Save returns without writing while it is
      /// false.
      /// </summary>
      private bool isModified = false;

      #region Reading values
      /// <summary>
      /// Prefixes every key with "plugins_" and reads or writes plugin_settings; a key containing
      /// "userpass" or "password" in any case is stored encrypted and decrypted on read.
      /// </summary>
      public string this[string key]
      {
          get
          {
              // Example: key "icq_UserPass" lower-cases to "icq_userpass", which contains
              // "userpass", so the value goes through the cipher.
              bool isCrypt = key.ToLower().IndexOf("userpass") != -1 || key.ToLower().IndexOf("password") != -1;
              string fv = (string)plugin_settings["plugins_" + key];
              if (fv != null)
              {
                  // DecryptFromConfig hands back its input when decryption fails, so a value that
                  // was never encrypted still comes back as stored.
                  if (isCrypt) return DecryptFromConfig(fv);
                  return fv;
              }
              // A missing key gives null; ReadConfigValue relies on this to detect absence.
              return fv;
          }
          set
          {
              // Assigning null removes the entry without setting isModified.
              if (value == null)
              {
                  plugin_settings.Remove("plugins_" + key);
                  return;
              }
              bool isCrypt = key.ToLower().IndexOf("userpass") != -1 || key.ToLower().IndexOf("password") != -1;
              // The old entry is removed first because Hashtable.Add throws on a duplicate key.
              if (plugin_settings["plugins_" + key] != null) plugin_settings.Remove("plugins_" + key);
              if (isCrypt)
              {
                  // EncryptForConfig gives an empty string on failure, and that empty string is
                  // what gets stored.
                  plugin_settings.Add("plugins_" + key, EncryptForConfig(value));
              }
              else
                  plugin_settings.Add("plugins_" + key, value);
              // Marks the settings dirty so the next Save writes them.
              isModified = true;
          }
      }
      #endregion
      #region Reading config values
      /// <summary>
      /// Returns the stored value, or stores and returns the default when the key is absent, so the
      /// default is written by the next Save.
      /// </summary>
      public string ReadConfigValue(string vname,string defvalue)
      {
          string ret = this[vname];
          if (ret == null)
          {
              ret = defvalue;
              this[vname] = defvalue;
          }
          return ret;
      }

      public int ReadIntValue(string vname, int defvalue)
      {
          // The default goes through ToString and back; stored text that is not an integer makes
          // Int32.Parse throw FormatException to the caller.
          return Int32.Parse(ReadConfigValue(vname, defvalue.ToString()));
      }

      public bool ReadBoolValue(string vname, bool defvalue)
      {
          // Boolean.Parse accepts "True" or "False" in any case, matching what bool.ToString
          // stores.
          return Boolean.Parse(ReadConfigValue(vname, defvalue.ToString()));
      }

      public Color ReadColorValue(string vname, Color defvalue)
      {
          string color_value = ReadConfigValue(vname, Utils.ColorToString(defvalue));
          return Utils.ColorFromString(color_value);
      }
      #endregion
      #region Configuration items (sorted and unsorted)
      /// <summary>
      /// Joins six fields with '|' and writes the control type as its integer, e.g.
      /// ("net","host","Host",50,ctype,"x") gives "net|host|Host|50|&lt;ctype number&gt;|x".
      /// </summary>
      public string ConstructCItem(string sectname, string varname, string caption, int percentage, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes ctype, string defvalue)
      {
          return sectname + "|" + varname + "|" + caption + "|" + percentage.ToString() + "|" + ((int)ctype).ToString() + "|" + defvalue;
      }

      /// <summary>
      /// Same layout with a leading "!|" marker and the two sort keys placed before the section
      /// name.
      /// </summary>
      public string ConstructCItem(string sectsort, string nodesort, string sectname, string varname, string caption, int percentage, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes ctype, string defvalue)
      {
          return "!|" + sectsort + "|" + nodesort + "|" + sectname + "|" + varname + "|" + caption + "|" + percentage.ToString() + "|" + ((int)ctype).ToString() + "|" + defvalue;
      }
      #endregion
      #region Constructor
      public ConfigParser()
      {
          // On the device CodeBase is a plain path, so GetDirectoryName works on it directly.
          string codebase = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
          settings_apppath = System.IO.Path.GetDirectoryName(codebase);
          // A desktop CodeBase is a file: URI (file:///C:/X/a.exe, file:///home/x/a.exe).
          if (codebase.IndexOf("file:") == 0)
          {
              settings_apppath = System.IO.Path.GetDirectoryName(new Uri(codebase).LocalPath);
              // Marking the PC here makes KernelIoControl skip the native call, so GetDeviceID
              // below reads an untouched buffer.
              Global.RunningDevice = "PC";
              this["interface_interfacelibrary"] = "Agent.Interface.CENET.dll";
          }
          // Trailing backslash so file names can be appended without a separator.
          settings_apppath += "\\";
          this.settings_LogPath = this.settings_apppath;
          
          string passhashforcrypt = GetDeviceID();
          if (passhashforcrypt == string.Empty) passhashforcrypt = "Jaltevo Config";
          /* Compute md5 from device identification */
          MD5 md5 = MD5.Create();
          byte[] asciiStringBytes = System.Text.Encoding.ASCII.GetBytes(passhashforcrypt);
          // MD5 yields exactly 16 bytes, matching the 128-bit key used by the cipher; the same
          // device ID always gives the same key, and a different device gives a different one.
          md5ForCrypt = md5.ComputeHash(asciiStringBytes, 0, asciiStringBytes.Length);
      }
      #endregion
      #region Destructor
      /// <summary>
      /// Saves any unsaved changes when the object is finalized.
      /// </summary>
      ~ConfigParser()
      {
          Save();
      }
      #endregion
      #region Generating encryption key
      /// <summary>
      /// Starts as 16 zero bytes; the constructor replaces it with the MD5 hash, and the cipher
      /// methods never modify it.
      /// </summary>
      private byte[] md5ForCrypt = new byte[16];
      #endregion
      #region Password Encryption
      /// <summary>
      /// Encrypts the UTF-16 bytes of the text with Rijndael at 128-bit key and block size, using
      /// the default CBC mode and PKCS7 padding, and returns Base64. Example: an 8-character
      /// password is 16 bytes, padding adds a full block to make 32, and Base64 of 32 bytes is 44
      /// characters.
      /// </summary>
      public string EncryptForConfig(string strOpenPass)
      {
          string csPassPhrase = strOpenPass;
          // Empty input is returned as-is, so an empty value is never encrypted; DecryptFromConfig
          // mirrors this.
          if (csPassPhrase == string.Empty) return csPassPhrase;

          /* Modify encryption key */
          byte[] keyB = (byte[])md5ForCrypt.Clone();
          // Works on a clone so md5ForCrypt keeps its value; each key byte is XORed with 0x54, and
          // DecryptFromConfig repeats the same steps.
          for (int i = 0; i < 16; ++i)
              keyB[i] = (byte)(keyB[i] ^ 0x54);

          try
          {
              /* Initialize RijnDael provider */
              Rijndael rijnAlg = Rijndael.Create();
              rijnAlg.KeySize = 128;
              rijnAlg.BlockSize = 128;
              rijnAlg.Key = keyB;
              // DecryptFromConfig sets the identical IV, which a CBC round trip requires.
              rijnAlg.IV = new byte[16] { 0x6A, 0x80, 0xFE, 0xF8, 0x68, 0x48, 0x44, 0x63, 0x9A, 0x15, 0x29, 0x2B, 0x02, 0xBB, 0x5C, 0x91 };
              for (int i = 0; i < 16; i++) rijnAlg.IV[i] = (byte)(rijnAlg.IV[i] ^ 0x57);

              /* Create streams */
              MemoryStream fsEnc = new MemoryStream();
              if (csPassPhrase == "") return string.Empty;

              CryptoStream csEncStream = new CryptoStream(fsEnc,
                  rijnAlg.CreateEncryptor(rijnAlg.Key, rijnAlg.IV), CryptoStreamMode.Write);
              try
              {
                  byte[] cont = System.Text.Encoding.Unicode.GetBytes(csPassPhrase);
                  csEncStream.Write(cont, 0, cont.Length);
                  // FlushFinalBlock writes the padded last block; without it the output would be
                  // short and decryption would fail.
                  csEncStream.FlushFinalBlock();
                  fsEnc.Position = 0;
                  // ToArray copies the whole stream regardless of Position.
                  byte[] data = fsEnc.ToArray();
                  // Base64 keeps the result on one text line, but it can end in '=' characters,
                  // which Load rejoins after splitting each line on '='.
                  return Convert.ToBase64String(data, 0, data.Length);
              }
              catch (Exception)
              {
                  // On failure an empty string is stored instead of the value.
                  return string.Empty;
              }
              finally
              {
                  /* Clean up */
                  csEncStream.Close();
                  fsEnc.Close();
              }
          }
          catch (CryptographicException)
          {
              return string.Empty;
          }
      }

      /// <summary>
      /// Reverses EncryptForConfig with the same derived key and IV. Any failure, such as text that
      /// is not Base64 (FormatException, caught by the outer handler) or a padding error from a
      /// wrong key, returns the input unchanged.
      /// </summary>
      public string DecryptFromConfig(string strEncryptedPass)
      {
          string csPassPhrase = strEncryptedPass;
          if (csPassPhrase == string.Empty) return csPassPhrase;

          /* Modify encryption key */
          byte[] keyB = (byte[])md5ForCrypt.Clone();
          for (int i = 0; i < 16; ++i)
              keyB[i] = (byte)(keyB[i] ^ 0x54);

          try
          {
              /* Initialize RijnDael provider */
              Rijndael rijnAlg = Rijndael.Create();
              rijnAlg.KeySize = 128;
              rijnAlg.BlockSize = 128;
              rijnAlg.Key = keyB;
              rijnAlg.IV = new byte[16] { 0x6A, 0x80, 0xFE, 0xF8, 0x68, 0x48, 0x44, 0x63, 0x9A, 0x15, 0x29, 0x2B, 0x02, 0xBB, 0x5C, 0x91 };
              for (int i = 0; i < 16; i++) rijnAlg.IV[i] = (byte)(rijnAlg.IV[i] ^ 0x57);

              if (csPassPhrase == "") return string.Empty;
              byte[] data = Convert.FromBase64String(strEncryptedPass);
              /* Create streams */
              MemoryStream fsDec = new MemoryStream(data);
              // The parameterless CreateDecryptor uses the Key and IV already set on rijnAlg.
              CryptoStream csDecStream = new CryptoStream(fsDec, rijnAlg.CreateDecryptor(), CryptoStreamMode.Read);
              try
              {
                  // Reads as UTF-16 to match the encoding used before encryption.
                  System.IO.StreamReader reader = new System.IO.StreamReader(csDecStream, Encoding.Unicode);
                  /* Read it all */
                  return reader.ReadToEnd();
              }
              catch (Exception)
              {
                  // Decryption errors surface while reading, so they land here and return the
                  // stored text.
                  return strEncryptedPass;
              }
              finally
              {
                  /* Clean up */
                  csDecStream.Close();
                  fsDec.Close();
              }
          }
          catch (Exception)
          {
              return strEncryptedPass;
          }
      }
      #endregion

      /// <summary>
      /// Applies one name=value pair from the config file. "plugins_" names go straight into
      /// plugin_settings, still encrypted where they were saved that way; other names are matched
      /// against public fields by reflection.
      /// </summary>
      private void SetField(string fName, string Value)
      {
          if (fName.IndexOf("plugins_") == 0)
          {
              if (plugin_settings[fName] != null) plugin_settings.Remove(fName);
              plugin_settings.Add(fName, Value);
              return;
          }
          // Only bool, string, int and ushort fields are converted; a field of any other type, or
          // a name with no matching field, is left unchanged.
          FieldInfo[] infos = this.GetType().GetFields();
          foreach (FieldInfo info in infos)
          {
              if (info.Name == fName)
              {
                  if (info.FieldType == typeof(bool))
                  {
                      // Only the exact text "True" or "False" changes a bool, which is what Save
                      // writes; any other text leaves the field as it was.
                      if (Value == "True") info.SetValue(this, true);
                      if (Value == "False") info.SetValue(this, false);
                  }
                  if (info.FieldType == typeof(string))
                  {
                      info.SetValue(this, Value);
                  }
                  if (info.FieldType == typeof(int))
                  {
                      // Text that is not a number makes Convert.ToInt32 throw, and nothing here
                      // catches it, so the exception leaves Load.
                      info.SetValue(this, Convert.ToInt32(Value));
                  }
                  if (info.FieldType == typeof(ushort))
                  {
                      // Values above 65535 or below zero make Convert.ToUInt16 throw
                      // OverflowException.
                      info.SetValue(this, Convert.ToUInt16(Value));
                  }
                  // Field names are unique, so the search stops at the first match.
                  break;
              }
          }
      }

      public void Save()
      {
          // Nothing is written unless the indexer has marked a change since the last Save or Load.
          if (!isModified) return;
          string cfgData = "";
          FieldInfo[] infos = this.GetType().GetFields();
          foreach (FieldInfo info in infos)
          {
              // The tag is looked up with inherit true.
              if (info.IsDefined(typeof(gsIncludeInConfig),true))
              {
                  string Value = info.GetValue(this).ToString();
                  // Each field becomes one line, e.g. "current_skin=default\r\n".
                  cfgData = cfgData + info.Name + "=" + Value + "\r\n";
              }
          }

          IDictionaryEnumerator en = this.plugin_settings.GetEnumerator();
          while (en.MoveNext())
          {
              string key = (string)en.Key;
              if (key == string.Empty) continue;
              // Keys starting with "plugins_!" stay in memory and are never written to the file.
              if (key.IndexOf("plugins_!") == 0) continue;
              // Values are written as stored, so encrypted ones stay in Base64.
              cfgData = cfgData + key + "=" + (string)en.Value + "\r\n";
          }
          if (cfgData == string.Empty) return;

          // FileMode.Create truncates an existing file, so the file holds exactly this one
          // snapshot.
          FileStream sw = new FileStream(this.settings_apppath + this.cfgName, FileMode.Create, FileAccess.Write);
          /* Add a placeholder character at start to hold the unicode bom */
          cfgData = " " + cfgData;
          byte[] start = System.Text.Encoding.Unicode.GetBytes(cfgData);
          /* Convert into real bom */
          start[0] = 0xFF;
          start[1] = 0xFE;
          try
          {
              sw.Write(start,0,start.Length);
          }
          finally
          {
              sw.Close();
          }
          // Reached only after a successful write; if the write throws, isModified stays true and
          // a later Save retries.
          isModified = false;
      }

      public void Load()
      {
          // Example: a 480-pixel-wide working area turns on VGA mode; a width of 320 or less
          // leaves it off.
          if (Screen.PrimaryScreen.WorkingArea.Width > 320) settings_vgamode = true;
          if (!File.Exists(this.settings_apppath + this.cfgName))
          {
              if (Global.RunningDevice == "PC")
              {
                  this["interface_interfacelibrary"] = "dalreNor.Interface.CENET.dll";
              }

              // With no config file, defaults come from the system ANSI code page and the current
              // culture.
              settings_codepage = System.Text.Encoding.Default.CodePage;
              /* Codepage 866 needs to be converted to 1251 before continuation */
              if (settings_codepage == 866) settings_codepage = 1251;

              // Chooses the language file by locale ID: 1049 Russian, five German locale IDs, 1026
              // Bulgarian, 1033 English; any other ID gets Russian and forces code page 1251.
              switch (CultureInfo.CurrentCulture.LCID)
              {
                  case 1049: this["interface_langfile"] = "russian.lang"; break;
                  case 1031:
                  case 3079:
                  case 5127:
                  case 4103:
                  case 2055: this["interface_langfile"] = "german.lang"; break;
                  case 1026: this["interface_langfile"] = "bulgarian.lang"; break;
                  case 1033: this["interface_langfile"] = "english.lang"; break;
                  default: this["interface_langfile"] = "russian.lang"; settings_codepage = 1251; break;
              }
              // The indexer writes above have set isModified, so this Save creates the file with
              // the defaults.
              Save();
              // With no argument, the params overload clears the table and loads the file named by
              // interface_langfile.
              LoadLangDataFile(); // just load default
          }
          else
          {
              isFirstRun = false;
              string line = null;
              StreamReader sr;
              try
              {
                  // Read as UTF-16 to match Save; the reader drops the byte order mark.
                  sr = new StreamReader(this.settings_apppath + this.cfgName, System.Text.Encoding.Unicode);
                  line = sr.ReadLine();
              }
              catch
              {
                  // If the file cannot be opened, Load returns here and skips the language, skin,
                  // smiley and session steps.
                  return;
              }
              string[] vars = null;
              while (line != null)
              {
                  line = line.Trim();
                  if (line.IndexOf('=') != -1)
                  {
                      // A value may itself contain '=', so the parts after the first are rejoined:
                      // "plugins_pass=abc==" splits into ["plugins_pass","abc","",""] and rebuilds
                      // "abc==".
                      vars = line.Split('=');
                      if (vars.Length > 2)
                          for (int i = 2; i < vars.Length; i++)
                              vars[1] = vars[1] + "=" + vars[i];
                      // Lines without '=' are ignored.
                      SetField(vars[0], vars[1]);
                  }
                  line = sr.ReadLine();
              }
              sr.Close();
              LoadLangDataFile(); // just load default
          }
          // The forced QVGA setting overrides the screen-width check; reading it also stores the
          // default false when the key is missing.
          if (ReadBoolValue("interface_force_qvgamode", false)) settings_vgamode = false;
          // GetLangValue returns the key itself when missing, so getting "codepage" back means the
          // language file sets none; a non-numeric value makes Convert.ToInt32 throw.
          string scp = GetLangValue("codepage").ToLower();
          if (scp != "codepage") settings_codepage = Convert.ToInt32(scp);
          // The skin is created only after current_skin may have been restored from the file.
          SkinData = new fenlerenSkinControl(current_skin);
          smileys = SkinData.getImage("smileys");
          this.animated_smileys.LoadConfig(this.settings_apppath + "smileys.config");
          // Cleared so that values restored or defaulted while loading do not by themselves count
          // as changes.
          isModified = false;
          DateTime dt = DateTime.Now;
          Random random_x = new Random(((int)dt.Ticks));
          TimeSpan t = new TimeSpan(new DateTime(1970, 1, 1).Ticks);
          DateTime now = DateTime.Now.Subtract(t);
          // Whole seconds from the date in the code to now, both taken as local time.
          int time_id = (int)(now.Ticks / 10000000);
          // "session" is written only when missing, so it keeps the stamp from the first run;
          // "session_curr" is refreshed on every Load.
          if (this["session"] == null)
          {
              int session_id = random_x.Next();
              session_id = time_id;
              this["session"] = session_id.ToString();
          }
          int ct = (int)(now.Ticks / 10000000);
          // Setting this through the indexer marks the settings modified again, so the next Save
          // writes the new stamp.
          this["session_curr"] = ct.ToString();
          // Called last, once every setting, string, skin and smiley has been loaded.
          Global.NotifyQueue.onAfterLoadConfig(null);
      }

      /// <summary>
      /// Falls back to the key itself, so a missing translation shows the key text and Load can
      /// detect a missing codepage entry.
      /// </summary>
      public string GetLangValue(string Key)
      {
          string ret = (string)lang_data[Key];
          if (ret == null) return Key;
          return ret;
      }
      /// <summary>
      /// Splits only on "\r\n", so a lone "\n" stays inside a line. Example: "a\r\n\r\nb\r\n" gives
      /// ["a","","b"], with no trailing empty entry; an empty string gives an empty list.
      /// </summary>
      public ArrayList SplitRN(string txt)
      {
          ArrayList mList = new ArrayList();
          if (txt == string.Empty) return mList;
          int indx = txt.IndexOf("\r\n");
          if (indx == -1)
          {
              mList.Add(txt);
              return mList;
          }
          string line = string.Empty;
          string remains = txt;
          while (indx != -1)
          {
              line = remains.Substring(0, indx);
              remains = remains.Substring(indx + 2);
              mList.Add(line);
              indx = remains.IndexOf("\r\n");
          }
          if (remains != string.Empty) mList.Add(remains);
          return mList;
      }
      /// <summary>
      /// Reads UTF-16 text whose first two bytes are skipped as the byte order mark, splits it into
      /// lines and adds key=value pairs. Text after a second '=' is dropped, and lines that are
      /// "//", lack '=' or repeat a key are skipped by the inner catch.
      /// </summary>
      public void LoadLangDataFile_Old(string filename)
      {
          if (!File.Exists(filename))
              return;
          try
          {
              FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
              byte[] data = new byte[fs.Length];
              fs.Read(data, 0, data.Length);
              fs.Close();
              string lang_buffer = System.Text.Encoding.Unicode.GetString(data, 2, data.Length - 2);
              ArrayList data_lines = SplitRN(lang_buffer);
              string[] var_lines = null;
              for (int i = 0; i < data_lines.Count; i++)
              {
                  string str = (string)data_lines[i];
                  var_lines = str.Split('=');
                  try
                  {
                      if (var_lines[0] == "//") continue;
                      this.lang_data.Add(var_lines[0], var_lines[1]);
                  }
                  catch
                  {
                  }
              }
          }
          catch (Exception E)
          {
              // Errors are logged only when debug logging is on.
              LogException("LoadLangDataFile", E);
          }
      }

      /// <summary>
      /// Reads a binary file: a version byte that must be 1, a two-byte big-endian record count,
      /// then records of a length byte and that many UTF-16 characters, once for the key and once
      /// for the value. Example: count bytes 0x01 0x2C give 300 records; a length byte of 5 reads
      /// 10 bytes.
      /// </summary>
      public void LoadLangDataFile(string filename)
      {
          if (!File.Exists(filename))
              return;
          try
          {
              FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
              int version = fs.ReadByte();
              // Any other version byte leaves the table as it was.
              if (version != 0x01) { fs.Close(); return; }
              int recordCnt = fs.ReadByte() * 256;
              recordCnt += fs.ReadByte();
              for (int i = 0; i < recordCnt; i++)
              {
                  // At end of file ReadByte returns -1, giving a negative array size; the
                  // exception ends the loop through the outer catch, and the records already added
                  // stay.
                  byte[] buffcap = new byte[fs.ReadByte() * 2];
                  fs.Read(buffcap, 0, buffcap.Length);
                  byte[] buffval = new byte[fs.ReadByte() * 2];
                  fs.Read(buffval, 0, buffval.Length);
                  try
                  {
                      // A duplicate key throws from Hashtable.Add; it is logged and the loop goes
                      // on with the next record.
                      lang_data.Add(Encoding.Unicode.GetString(buffcap, 0, buffcap.Length),
                                    Encoding.Unicode.GetString(buffval, 0, buffval.Length));
                  }
                  catch (Exception e)
                  {
                      Global.Config.ALog(e.StackTrace);
                  }
              }
              fs.Close();
          }
          catch (Exception E)
          {
              Global.Config.ALog(E.StackTrace);
          }
      }
      /// <summary>
      /// With a file name, merges that file into the current table without clearing it; with none,
      /// clears the table and loads interface_langfile from the application directory.
      /// </summary>
      public void LoadLangDataFile(params string[] filename)
      {
          bool new_hash_table = true;
          if (filename.Length != 0)
          {
              this.LoadLangDataFile(filename[0]);
              return;
          }
          // ReadConfigValue also stores "english.lang" when the key is missing; on the named
          // device type a missing file switches the setting to the Russian file.
          if (!File.Exists(this.settings_apppath + ReadConfigValue("interface_langfile", "english.lang")) && Global.RunningDevice == "QTEK")
              this["interface_langfile"] = "russian.lang";
          if (new_hash_table)
              this.lang_data.Clear();
          this.LoadLangDataFile(this.settings_apppath + this["interface_langfile"]);
          // Set even when the file was missing or unreadable, since the loader returns quietly in
          // those cases.
          this.LangLoad = true;

      }

      /// <summary>
      /// Text-format loader: key=value lines read as UTF-16. An explicit file is merged into the
      /// current table, while the default language file replaces it.
      /// </summary>
      public void LoadLangDataFile2(params string[] filename)
      {
          bool new_hash_table = true;
          StreamReader sr;
          string line = null;
          if (filename.Length != 0)
          {
              try
              {
                  sr = new StreamReader(filename[0], System.Text.Encoding.Unicode);
                  line = sr.ReadLine();
                  // Only the explicit-file path keeps the existing entries.
                  new_hash_table = false;
              }
              catch
              {
                  return;
              }
          }
          else
          {
              if (!File.Exists(this.settings_apppath + ReadConfigValue("interface_langfile", "english.lang")) && Global.RunningDevice == "QTEK")
                  this["interface_langfile"] = "russian.lang";
              try
              {
                  sr = new StreamReader(this.settings_apppath + this["interface_langfile"], System.Text.Encoding.Unicode);
                  line = sr.ReadLine();
              }
              catch
              {
                  // If the language file cannot be opened, the table is not cleared and LangLoad
                  // is not set.
                  return;
              }
          }
          if (new_hash_table)
              this.lang_data.Clear();
          string[] vars = null;
          while (line != null)
          {
              if (line != "")
              {
                  vars = line.Split('=');
                  try
                  {
                      // Only a line that is exactly "//" counts as a comment here; the split then
                      // leaves a single part.
                      if (vars[0] == "//")
                      {
                          line = sr.ReadLine();
                          continue;
                      }
                      // Lines with no '=' or with a repeated key throw here and are skipped by the
                      // empty catch.
                      this.lang_data.Add(vars[0], vars[1]);
                  }
                  catch
                  {
                  }
              }
              line = sr.ReadLine();
          }
          sr.Close();
          this.LangLoad = true;

      }

      /// <summary>
      /// Resolves a directory against the application path, always ending in a backslash. Example:
      /// "History" gives settings_apppath + "History\", "\Storage\X" stays "\Storage\X\", and ""
      /// gives settings_apppath.
      /// </summary>
      public string GetAbsolutePath(string inpath)
      {
          if (inpath == string.Empty) return settings_apppath;
          string tmp = inpath;
          if (tmp[0].ToString() != "\\") tmp = settings_apppath + tmp;
          if (tmp[tmp.Length - 1].ToString() != "\\") tmp += "\\";
          return tmp;
      }

      /// <summary>
      /// Bias is the minutes added to local time to reach UTC, so the offset in hours is its
      /// negation with integer division: a bias of -120 gives 2, and -330 gives 5. If the call
      /// throws, the previous offset stays.
      /// </summary>
      public void GetDeviceTimeZone()
      {
          TimeZoneInformation tzi = new TimeZoneInformation();
          try
          {
              DateTimeEx.GetTimeZoneInformation(ref tzi);
          }
          catch
          {
              return;
          }
          settings_GMTOffset = -(tzi.Bias / 60);
      }

      private static int METHOD_BUFFERED =0;
      private static int FILE_ANY_ACCESS =0;
      private static int FILE_DEVICE_HAL = 0x00000101;
      /// <summary>
      /// Packs an I/O control code as device &lt;&lt; 16 | access &lt;&lt; 14 | function &lt;&lt; 2
      /// | method; with device 0x101 and function 21 this gives 0x01010054.
      /// </summary>
      private static int IOCTL_HAL_GET_DEVICEID = ((FILE_DEVICE_HAL) << 16 | (FILE_ANY_ACCESS) << 14 |
                                           (21 << 2) | (METHOD_BUFFERED));

      /// <summary>
      /// Packed the same way, with function 2693.
      /// </summary>
      private static int IOCTL_GET_OEM_HW_INFO = ((0x00000101) << 16 | (0x0) << 14 |
                                           (2693 << 2) | (0));

      /// <summary>
      /// Native KernelIoControl from the Windows CE core library; SetLastError keeps the native
      /// error code available to managed code.
      /// </summary>
      [DllImport("coredll.dll", EntryPoint = "KernelIoControl", SetLastError=true)]
      private static extern bool PPC_KernelIoControl(
          int dwIoControlCode, 
          IntPtr lpInBuf, 
          int nInBufSize,
          byte[] lpOutBuf,
          int nOutBufSize,
          ref int lpBytesReturned);

      /// <summary>
      /// On the PC this returns false without the native call, leaving the output buffer as the
      /// caller filled it.
      /// </summary>
      private static bool KernelIoControl(
          int dwIoControlCode, 
          IntPtr lpInBuf, 
          int nInBufSize,
          byte[] lpOutBuf,
          int nOutBufSize,
          ref int lpBytesReturned)
      {
          if (Global.RunningDevice == "PC") return false;
          else return PPC_KernelIoControl(dwIoControlCode, lpInBuf, nInBufSize, lpOutBuf, nOutBufSize, ref lpBytesReturned);
      }

      /// <summary>
      /// Reads the device ID buffer as offsets and sizes: a 32-bit offset at byte 4, a prefix
      /// offset at 12 and a prefix size at 16. The ID becomes 8+4+4+4 hex digits, followed by two
      /// hex digits per prefix byte.
      /// </summary>
      public static string GetDeviceID()
      {
          int outSize = 0x100;
          int bytesReturned = 0;
          byte[] outBuff = new byte[0x100];
          StringBuilder sb = new StringBuilder();
          // Bytes 0 and 1 make the first 32-bit value 256 in little-endian order, matching the
          // buffer size passed in.
          outBuff[0] = 0x0;
          outBuff[1] = 0x1;
          KernelIoControl(IOCTL_HAL_GET_DEVICEID, IntPtr.Zero, 0, outBuff, outSize, ref bytesReturned);
          int idOffset = BitConverter.ToInt32(outBuff, 4);
          int prefixOffset = BitConverter.ToInt32(outBuff, 12);
          int prefixSize = BitConverter.ToInt32(outBuff, 0x10);
          // On the PC the buffer is untouched, so idOffset is 0 and prefixSize is 0; the result is
          // always "00000100" followed by twelve zeros, which gives every PC the same key.
          sb.Append(String.Format("{0:X8}{1:X4}{2:X4}{3:X4}", BitConverter.ToInt32(outBuff, idOffset), BitConverter.ToInt16(outBuff, idOffset + 4), BitConverter.ToInt16(outBuff, idOffset + 6), BitConverter.ToInt16(outBuff, idOffset + 8)));
          for (int i = prefixOffset; i < prefixOffset + prefixSize; i++)
          {
              sb.Append(String.Format("{0:X2}", outBuff[i]));
          }
          return sb.ToString();
      }

      /// <summary>
      /// Writes the raw 256-byte buffer returned for the hardware-info code to kernel.dat and
      /// always returns an empty string.
      /// </summary>
      public static string GetSerialNumber()
      {
          int outSize = 0x100;
          byte[] outBuff = new byte[0x100];
          int bytesReturned = 0;
          KernelIoControl( IOCTL_GET_OEM_HW_INFO , IntPtr.Zero, 0, outBuff, outSize, ref bytesReturned);
          FileStream kernel = new FileStream("kernel.dat", FileMode.OpenOrCreate, FileAccess.Write);
          kernel.Write(outBuff, 0, outBuff.Length);
          kernel.Close();
          return "";
      }

      /// <summary>
      /// Appends one line to MobileAgent.txt in the application directory, converting the UTF-16
      /// text to settings_codepage bytes; any error, including an unsupported code page in
      /// GetEncoding, silently drops the line.
      /// </summary>
      public void ALog(string note)
      {
          if (!settings_WriteDebugLog) return;
          lock (lockFlag)
          {
              String str = note + "\r\n";
              try
              {
                  FileStream sw = new FileStream(this.settings_apppath + "MobileAgent.txt", FileMode.Append, FileAccess.Write);
                  byte[] writeb = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.GetEncoding(settings_codepage), System.Text.Encoding.Unicode.GetBytes(str));
                      sw.Write(writeb,0,writeb.Length);
                      sw.Close();
              }
              catch
              {
              }
          }
      }
      /// <summary>
      /// Checks the same flag as ALog before handing the note on.
      /// </summary>
      public void Log(string note)
      {
          if (!this.settings_WriteDebugLog)
              return;
          ALog(note);
      }
      /// <summary>
      /// Writes five lines, the source, message and stack trace between dash separators, and only
      /// when debug logging is on.
      /// </summary>
      public void LogException(string from, Exception except)
      {
          Log("---------------------------------");
          Log("Exception in :" + from);
          Log(except.Message);
          Log(except.StackTrace);
          Log("---------------------------------");
      }
  }
}
