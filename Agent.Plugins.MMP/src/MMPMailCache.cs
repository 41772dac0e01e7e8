using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Кэш писем для получения информации о недоступном сервере
	/// </summary>
	public class MMPMailCache
	{
		private String cache_folder = String.Empty;
		/// <summary>
		/// Идентификаторы всех писем в кэше
		/// </summary>
		public List<string> list = new List<string>();

		public MMPMailCache()
		{
			UpdateCacheFolder();
		}

		public void UpdateCacheFolder()
		{
			// The folder is per account: apppath\mail_cache\<mmp_uin>\. Call this again after
			// mmp_uin changes.
			cache_folder = global::dalreNor.Core.Global.Config.settings_apppath + "mail_cache\\" + global::dalreNor.Core.Global.Config.ReadConfigValue("mmp_uin", "") + "\\";
			// CreateDirectory does nothing if the folder already exists.
			Directory.CreateDirectory(cache_folder);
		}

		/// <summary>
		/// Get returns null when no file exists. Header and text are both stored under cache_folder
		/// + id, so saving one overwrites the other.
		/// </summary>
		public MMPMailHeader this[string id]
		{
			get { return LoadHeaderFromCache(id); }
			set { SaveToCache(id, value); }
		}
		/// <summary>
		/// Сохранение заголовка данных в кэш
		/// </summary>
		/// <param name="id">id документа в mail-агенте</param>
		/// <param name="hdr">Заголовок письма</param>
		private void SaveToCache(string id, MMPMailHeader hdr)
		{
			// The id is used directly as the file name, so it must be a valid file name.
			string file = cache_folder + id;
			// The header is stored as two UTF-16 lines, from and then title, and the loader reads
			// it back by line position.
			string d = hdr.from + "\r\n" + hdr.title;
			FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write);
			byte[] b = System.Text.Encoding.Unicode.GetBytes(d);
			try
			{
				fs.Write(b, 0, b.Length);
			}
			finally
			{
				fs.Close();
			}
		}
		/// <summary>
		/// Загружает заголовок письма из кэша
		/// </summary>
		private MMPMailHeader LoadHeaderFromCache(String id)
		{
			string file = cache_folder + id;
			if (File.Exists(file))
			{
				MMPMailHeader hdr = new MMPMailHeader();
				StreamReader s;
				String ln = null;
				try
				{
					s = new StreamReader(file,System.Text.Encoding.Unicode);
					ln = s.ReadLine();
				}
				catch { return null; }
				int lnnum = 0;
				while (ln != null)
				{
					if (lnnum == 0)
						hdr.from = ln;
					if (lnnum == 1)
						hdr.title = ln;
					ln = s.ReadLine();
					lnnum++;
					// Only the first two lines are read. A file with one line leaves title null.
					if (lnnum == 2)
						break;
				}
				s.Close();
				return hdr;


			}
			return null;
		}

		/// <summary>
		/// Сохранение преобразованного текста письма в кэш
		/// идентификатор письма - имя файла
		/// Если дата = null - ничего не делаем
		/// </summary>
		public void SaveToCache(String id, String data)
		{
			if (data == null)
				return;
			string file = cache_folder + id;
			byte[] b = System.Text.Encoding.Unicode.GetBytes(data);
			FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write);
			try
			{
				fs.Write(b, 0, b.Length);
			}
			finally
			{
				fs.Close();
			}
		}

		/// <summary>
		/// Загружает преобразованный текст из кэша
		/// </summary>
		public String LoadFromCache(string id)
		{
			string file = cache_folder + id;
			if (File.Exists(file))
			{
				FileStream s;
				byte[] b;
				String d;
				try
				{
					s = new FileStream(file, FileMode.Open, FileAccess.Read);
					b = new byte[s.Length];
					s.Read(b, 0, (Int32)s.Length);
					s.Close();
					d = System.Text.Encoding.Unicode.GetString(b, 0, b.Length);
				}
				catch { d = String.Empty; }
				return d;
			}
			else
				return String.Empty;
		}

		/// <summary>
		/// Очищает кэш
		/// </summary>
		public void ClearCache()
		{
			string[] files = Directory.GetFiles(cache_folder);
			foreach (string f in files)
				File.Delete(f);			
		}
	}
}
