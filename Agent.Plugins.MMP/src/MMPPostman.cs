/*
 * Logs in to a web mail service over HTTP, keeps the returned cookie, and issues AJAX-style GET
 * requests to list folders, page through message headers, and read, move, mark and send messages.
 * Login runs on a background thread started by the constructor or ThreadConnect, and
 * UpdateFoldersData waits on the _connecting flag until it ends. Most requests go through
 * SendRequest, which runs Threaded_SendRequest on a worker thread and pumps
 * Global.ApplicationWait; the two share _requeststring, _request, _thread_result and
 * Threaded_WaitResponse. Responses are cached through MMPMailCache by key and split into
 * Hashtables of raw string values by the hand-written ParseResponse and ParseRows scanners.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using dalreNor.Net;
using dalreNor.Core;

namespace Agent.Plugins.MMP
{
    /// <summary>
    /// One account's session: credentials, cookie, folder list and per-session read marks.
    /// SendRequest lets only one threaded request run at a time.
    /// </summary>
    public class fenlerenPostman
    {
        public string username = "";
        public string password = "";
        /// <summary>
        /// Set true only after a cookie was found and the folder list load has returned. Set false
        /// on a missing cookie or a WebException.
        /// </summary>
        public bool Connected = false;

        public event dalreNorEvent OnServerResponse;

        /// <summary>
        /// Seconds that SendRequest waits for a previous request thread to finish before giving up
        /// with null. It does not bound the request itself.
        /// </summary>
        public int maxtime = 10;

        /// <summary>
        /// Every request string below is appended to this base address.
        /// </summary>
        string srv_addr = "http://aj.mail.ru/cgi-bin/";
        /// <summary>
        /// Filled into the last placeholder of every request, so each query ends with it.
        /// </summary>
        string cli_ver = "id=wm&ver=" + Global.CurrentVersion;

        /// <summary>
        /// Connect URL-encodes the login and password before they are substituted here.
        /// </summary>
        string auth_req = @"auth?Login={0}&Password={1}&lite=1&{2}";
        string mailbox_req = "mailbox?ajax_call=1&func_name=ajax_get_mailbox_data&data={0}&{1}";

        /// <summary>
        /// {0} is the message id, which ends up inside a JSON array of strings.
        /// </summary>
        string message_req = "ajax_readmsg?ajax_call=1&&func_name=ajax_get_msg_data&data=[\"{0}\"]&{1}";
        /// <summary>
        /// {0} is the message id and {1} the target folder ID. With no literal braces, it works
        /// both with string.Format (RemoveMessage) and with Replace (MoveMessage).
        /// </summary>
        string message_move = "mailbox?ajax_call=1&func_name=ajax_move_msgs&data=[{1},[\"{0}\"]]&{2}";

        /// <summary>
        /// The literal JSON braces would make string.Format throw, so SendMessage fills the
        /// placeholders with Replace instead.
        /// </summary>
        string message_send = "ajax_sendmsg?ajax_call=1&func_name=ajax_send_msg&data=[{\"From\":\"{0}\",\"To\":\"{1}\",\"Subject\":\"{2}\",\"Body\":\"{3}\",\"formessage\":{4},\"includefwd\":{5},\"send\":{6},\"draft\":{7},\"copy\":{8},\"Receipt\":{9},\"ReceiptArrived\":{10}}]&{11}";

        /// <summary>
        /// Also holds literal braces, so MarkMessageAsRead fills it with Replace; {1} is the mark
        /// code.
        /// </summary>
        string message_mark = "ajax_markmsg?ajax_call=1&func_name=ajax_mark_msg&data=[[{\"msgId\":\"{0}\",\"mark\":{1}}]]&{2}";

        /// <summary>
        /// {0} is the folder ID, {1} the page size (maxout) and {2} the rList cursor taken from the
        /// previous page.
        /// </summary>
        string messages_req = "mailbox?ajax_call=1&func_name=majax_get_msgs&data=[{0},{1},1,{2},[0]]&{3}";
        
        /// <summary>
        /// Raw value of the login's Set-Cookie header, sent back as the Cookie header on every
        /// request. Empty means login did not succeed.
        /// </summary>
        string auth_cookie = string.Empty;

        /// <summary>
        /// Starts true so that a folder update called before Connect finishes waits for the login
        /// instead of sending without a cookie.
        /// </summary>
        bool _connecting = true;

        /// <summary>
        /// Handed from SendRequest to the worker thread; it is the path and query appended to
        /// srv_addr.
        /// </summary>
        string _requeststring = string.Empty;
        /// <summary>
        /// Non-null while a threaded request is in progress. SendRequest clears it, which lets the
        /// next caller proceed.
        /// </summary>
        Thread _requestthread = null;
        /// <summary>
        /// Kept so CancelRequest can abort the in-flight WebRequest as well as its thread.
        /// </summary>
        WebRequest _request = null;
        /// <summary>
        /// Written by the worker before it clears Threaded_WaitResponse. It holds the response
        /// text, or null when the request failed.
        /// </summary>
        string _thread_result = string.Empty;

        /// <summary>
        /// Header pages in memory, keyed by folder name directly followed by the page number (no
        /// dot, unlike the cache keys).
        /// </summary>
        Hashtable _headers = new Hashtable();
        /// <summary>
        /// Set true by SendRequest before it starts the worker, cleared by the worker when done;
        /// SendRequest spins on it.
        /// </summary>
        bool Threaded_WaitResponse = false;
        public bool WaitResponse = false;

        Thread _thread_connect;

        /// <summary>
        /// Returns before login finishes, because Connect runs on a new thread. Callers check
        /// Connecting or Connected for the outcome.
        /// </summary>
        public fenlerenPostman(string username, string password, MMPMailCache cache)
        {
            this.username = username;
            this.password = password;

            _cache = cache;

            if (_thread_connect != null)
            {
                try { _thread_connect.Abort(); }
                catch { }
            }

            _thread_connect = new Thread(new ThreadStart(Connect));
            // Set before Start so the flag is already true when the constructor returns.
            _connecting = true;
            _thread_connect.Start();

        }

        public bool Connecting
        {
            get { return _connecting; }
        }

        /// <summary>
        /// Restarts login: a running login thread is aborted, then a fresh Connect thread is
        /// started with _connecting raised again.
        /// </summary>
        public void ThreadConnect()
        {
            if (_thread_connect != null)
            {
                try { _thread_connect.Abort(); }
                catch { }
            }

            _thread_connect = new Thread(new ThreadStart(Connect));
            _connecting = true;
            _thread_connect.Start();
        }

        /// <summary>
        /// Sends the credentials, and on HTTP 200 keeps the first Set-Cookie value as the session
        /// cookie, then loads the folder list on this same thread. A non-200 status leaves
        /// Connected and auth_cookie as they were. A WebException shows its message. On every path
        /// _connecting is cleared at the end.
        /// </summary>
        public void Connect()
        {

            string url = srv_addr + auth_req;

            url = String.Format(url, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), cli_ver);
            WebRequest request = WebRequest.Create(url);

            try
            {
                HttpWebResponse readresponse = request.GetResponse() as HttpWebResponse;

                if (readresponse.StatusCode == HttpStatusCode.OK)
                {
                    auth_cookie = string.Empty;
                    // AllKeys[i] and Headers[i] address the same entry by position, so the value
                    // taken belongs to the first header named Set-Cookie.
                    for (int i = 0; i < readresponse.Headers.AllKeys.Length; i++)
                    {
                        if (readresponse.Headers.AllKeys[i] == "Set-Cookie")
                        {
                            auth_cookie = readresponse.Headers[i];
                            break;
                        }
                    }
                    // Closed so the login does not keep one of the host's few connections.
                    readresponse.Close();

                    if (auth_cookie != string.Empty)
                    {
                        // Cleared before UpdateFoldersData, which would otherwise wait on this
                        // flag from the very thread that must clear it.
                        _connecting = false;
                        UpdateFoldersData(false);
                        Connected = true;
                    }
                    else
                    {
                        Connected = false;
                        MessageBox.Show("Соединение не удалось. Неверный емейл/пароль?");

                    }
                }
            }
            catch (System.Net.WebException e)
            {
                Connected = false;
                MessageBox.Show(e.Message);
            }
            // Cleared on every path, including failures, so UpdateFoldersData callers waiting on
            // it stop.
            _connecting = false;
        }

        /// <summary>
        /// Seconds since local midnight, used only to measure SendRequest's wait timeout.
        /// </summary>
        double GetSeconds()
        {
            TimeSpan t = DateTime.Now.TimeOfDay;
            return t.TotalSeconds;
        }

        /// <summary>
        /// Returns true if a threaded request was present. Nulling the result makes SendRequest
        /// return null, and clearing the flag ends its wait loop.
        /// </summary>
        public bool CancelRequest()
        {
            if (_requestthread != null)
            {
                // The request itself is aborted as well: a request whose thread alone is aborted
                // keeps its connection, and the host's few connections run out.
                if (_request != null) _request.Abort();
                _requestthread.Abort();
                _thread_result = null;
                Threaded_WaitResponse = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// First waits up to timeout seconds for a previous request's thread to be released,
        /// returning null without sending if it is not. For example, with timeout 10 and an earlier
        /// request still busy after 10 s, nothing is sent. If ApplicationWait returns false, the
        /// wait stops and the request is sent anyway. The call then starts the worker, pumps until
        /// it signals, and returns its result: the text for a response starting with the OK marker,
        /// otherwise null.
        /// </summary>
        string SendRequest(string request, int timeout)
        {
            double prev_time = GetSeconds();

            while (_requestthread != null)
            {
                if (GetSeconds() - prev_time >= timeout)
                {
                    return null;
                }
                if (!Global.ApplicationWait())
                {
                    break;
                }
            }

            _requeststring = request;
            _requestthread = new Thread(new ThreadStart(Threaded_SendRequest));
            Threaded_WaitResponse = true;
            _requestthread.Start();

            while (Threaded_WaitResponse)
            {
                if (!Global.ApplicationWait())
                {
                    break;
                }
            }

            // Released only after the worker has signalled, which lets a caller waiting in the
            // first loop go ahead.
            _requestthread = null;

            return _thread_result;
        }

        /// <summary>
        /// Runs on the worker thread. It stores the request in _request so CancelRequest can abort
        /// it, and always writes _thread_result before clearing Threaded_WaitResponse, so
        /// SendRequest reads the final value.
        /// </summary>
        void Threaded_SendRequest()
        {
            string url = srv_addr + _requeststring;
            string response = string.Empty;

            WebRequest request = _request = WebRequest.Create(url);
            // Asks for windows-1251, the code page GetResponse decodes with.
            request.Headers.Add("Accept-Charset", "windows-1251");
            request.Headers.Add("Cookie", auth_cookie);

            try
            {
                response = GetResponse(request);

                // The marker must be at position 0. A body that carries it later, or after leading
                // whitespace, counts as a failure.
                if (response != string.Empty && response.IndexOf("[\"AjaxResponse\",\"OK\"") == 0)
                {
                    _thread_result = response;
                    Threaded_WaitResponse = false;
                    return;
                }

                _thread_result = null;
                Threaded_WaitResponse = false;
            }
            catch (System.Net.WebException e)
            {
                MessageBox.Show(e.Message);
                Threaded_WaitResponse = false;
                _thread_result = null;
            }
        }

        /// <summary>
        /// Synchronous variant on the calling thread. It raises the public WaitResponse while busy
        /// and returns the response or null by the same OK-marker rule.
        /// </summary>
        string _SendRequest(string request)
        {
            WaitResponse = true;
            string url = srv_addr + request;
            string response = string.Empty;

            WebRequest req = WebRequest.Create(url);
            req.Headers.Add("Accept-Charset", "windows-1251");
            req.Headers.Add("Cookie", auth_cookie);

            try
            {
                response = GetResponse(req);

                if (response != string.Empty && response.IndexOf("[\"AjaxResponse\",\"OK\"") == 0)
                {
                    WaitResponse = false;
                    return response;
                }
            }
            catch (System.Net.WebException e)
            {
                MessageBox.Show(e.Message);
            }
            WaitResponse = false;
            return null;
        }

        /// <summary>
        /// Reads the whole body into memory in 1024-byte chunks and decodes it as code page 1251.
        /// Returns an empty string for a non-200 status, an empty body or any exception, because
        /// everything is caught here.
        /// </summary>
        string GetResponse(WebRequest request)
        {
            string response = string.Empty;

            try
            {
                HttpWebResponse readresponse = request.GetResponse() as HttpWebResponse;

                if (readresponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream rstream = readresponse.GetResponseStream();

                    MemoryStream ms = new MemoryStream();
                    byte[] bytes = new byte[1024];
                    // Ends when Read returns 0 or throws; bytes already read are kept and decoded.
                    while (rstream.CanRead)
                    {
                        try
                        {
                            int r = rstream.Read(bytes, 0, bytes.Length);
                            if (r > 0)
                            {
                                ms.Write(bytes, 0, r);
                            }
                            else
                            {
                                break;
                            }

                            if (r == 0)
                            {
                                break;
                            }

                        }
                        catch
                        {
                            break;
                        }
                    }

                    ms.Seek(0, SeekOrigin.Begin);
                    if (ms.Length > 0)
                    {
                        // GetBuffer can be longer than the data written, so decoding is bounded by
                        // ms.Length.
                        response = Encoding.GetEncoding(1251).GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
                // Reached on the non-200 path too, so the response is closed either way.
                readresponse.Close();
            }
            catch
            {
            }

            return response;
        }

        /// <summary>
        /// True while an update runs, so a second caller waits instead of starting another one.
        /// </summary>
        bool _foldersupdate = false;
        /// <summary>
        /// What a waiting caller returns once the running update has finished.
        /// </summary>
        bool _lastfoldersupdate = false;
        /// <summary>
        /// Uses the cached "folders_data" text unless force_reload is set or the cache returns
        /// empty. Otherwise it waits for login, requests the mailbox data and saves the reply to
        /// the cache. A non-null reply is parsed into mailbox_params and the folders list. The
        /// guard flag is cleared before returning.
        /// </summary>
        public bool UpdateFoldersData(bool force_reload)
        {
            if (_foldersupdate)
            {
                // Another update (the login thread's) is running: its result is taken once it
                // has finished.
                while (_foldersupdate && Global.ApplicationWait())
                {
                }
                return _lastfoldersupdate;
            }
            _foldersupdate = true;

            string response = _cache.LoadFromCache("folders_data");
            if (force_reload == true)
            {
                response = string.Empty;
            }

            if (response == string.Empty)
            {
                // Waits for login so the request carries the cookie. If ApplicationWait returns
                // false, the flag is cleared to end the wait.
                if (_connecting)
                {
                    while (_connecting)
                    {
                        if (!Global.ApplicationWait())
                        {
                            _connecting = false;
                        }
                    }
                }

                // The data argument contains quotes and brackets, so it is URL-encoded before
                // substitution.
                string url = string.Format(mailbox_req, dalreNor.Net.HttpUtility.UrlEncode("[0,\"\"]"), cli_ver);
                response = SendRequest(url, maxtime);

                _cache.SaveToCache("folders_data", response);
            }
            // A null reply leaves the previous mailbox_params and folders unchanged.
            if (response != null)
            {
                mailbox_params = ParseResponse(response);
                ParseFoldersList();
            }

            _foldersupdate = false;
            _lastfoldersupdate = true;
            return (true);
        }

        /// <summary>
        /// Top-level fields of the last parsed folder response; ParseFoldersList reads its fList
        /// entry.
        /// </summary>
        Hashtable mailbox_params;

        /// <summary>
        /// Null until the first successful folder parse, then replaced as a whole on each parse.
        /// </summary>
        public List<fenlerenPostmanFolder> folders;

        /// <summary>
        /// Clears only the in-memory _headers table; entries in MMPMailCache stay.
        /// </summary>
        public void ClearCache()
        {
            _headers.Clear();
        }

        private MMPMailCache _cache;

        /// <summary>
        /// The cache key is the folder name, a dot and the page number, e.g. folder Inbox page 2
        /// gives "Inbox.2". On a miss, Load_Headers fetches and caches the page and the key is read
        /// again. The folder's rList cursor is updated from the page, and the mList entries are
        /// returned as raw row strings, or null when there are none.
        /// </summary>
        public List<string> RequestMessages(fenlerenPostmanFolder folder, int maxout, int frompage)
        {
            string _cache_string = _cache.LoadFromCache(folder.Name + "." + frompage.ToString());
            
            if (_cache_string == string.Empty)
            {
                Load_Headers(folder, maxout, frompage);
                _cache_string = _cache.LoadFromCache(folder.Name + "." + frompage.ToString());
                if (_cache_string == string.Empty)
                {
                    return null;
                }
            }

            Hashtable _data = ParseResponse(_cache_string);
            folder.rList = (string)_data["rList"];

            object mList = _data["mList"];
            if (mList != null)
            {
                string mListString = (string)mList;

                List<string> rows = ParseRows(mListString);

                if (rows.Count > 0)
                {
                    return rows;
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the rList cursor page by page, recursing with frompage + 1 until a page's rList
        /// is an empty string. Each page is cached under "name.page" and added to _headers.
        /// Hashtable.Add throws if that page is already in _headers, whereas Load_Headers removes
        /// it first.
        /// </summary>
        private void Load_AllHeaders(fenlerenPostmanFolder folder, int maxout, int frompage, string _rList)
        {
            string key = folder.Name + "." + frompage.ToString();

            string _cache_string = _cache.LoadFromCache(key);
            if (_cache_string == string.Empty)
            {
                string url = string.Format(messages_req, folder.ID, maxout, _rList, cli_ver);
                _cache_string = SendRequest(url, maxtime);

                if (_cache_string == null)
                {
                    return;
                }

                _cache.SaveToCache(key, _cache_string);
            }

            _headers.Add(folder.Name + frompage.ToString(), _cache_string);

            Hashtable _data = ParseResponse(_cache_string);
            string _nextrList = (string)_data["rList"];
            if (_nextrList != "")
            {
                int next_frompage = frompage + 1;
                Load_AllHeaders(folder, maxout, next_frompage, _nextrList);
            }

        }

        /// <summary>
        /// Fetches one header page with folder.rList as the cursor, unless it is cached. Afterwards
        /// it stores the page's new rList and records frompage in PageLoaded. A failed request
        /// returns without changing the folder.
        /// </summary>
        public void Load_Headers(fenlerenPostmanFolder folder, int maxout, int frompage)
        {
            string key = folder.Name + "." + frompage.ToString();

            string _cache_string = _cache.LoadFromCache(key);

            if (_cache_string == string.Empty)
            {
                string url = string.Format(messages_req, folder.ID, maxout, folder.rList, cli_ver);
                _cache_string = SendRequest(url, maxtime);

                if (_cache_string == null)
                {
                    return;
                }

                _cache.SaveToCache(key, _cache_string);
                // Removed before Add so that reloading the same page replaces the entry instead of
                // throwing.
                _headers.Remove(folder.Name + frompage.ToString());
                _headers.Add(folder.Name + frompage.ToString(), _cache_string);
            }

            Hashtable _data = ParseResponse(_cache_string);
            folder.rList = (string)_data["rList"];
            folder.PageLoaded = frompage;
        }

        /// <summary>
        /// Cached under "&lt;MessageId&gt;.mail". A failed fetch returns an empty Hashtable and
        /// caches nothing. When an HTML body is present, a plain-text copy is added as
        /// Body_Text_TEXT.
        /// </summary>
        public Hashtable LoadMessage(Hashtable msg_data)
        {
            string filename = (string)msg_data["MessageId"] + ".mail";
            string _cache_string = _cache.LoadFromCache(filename);
            if (_cache_string == string.Empty)
            {
                string url = string.Format(message_req, msg_data["MessageId"], cli_ver);
                _cache_string = SendRequest(url, maxtime);
                if (_cache_string == null)
                {
                    return new Hashtable();
                }
                _cache.SaveToCache(filename, _cache_string);
            }

            Hashtable msg = ParseResponse(_cache_string);

            object Body_Text_HTML = msg["Body_Text_HTML"];
            if (Body_Text_HTML != null)
            {
                msg.Add("Body_Text_TEXT", HTML_To_Text((string)Body_Text_HTML));
            }

            return msg;
        }

        /// <summary>
        /// Replaces &lt;br&gt; with CRLF first, since tag stripping would otherwise drop it. It
        /// then removes each &lt;...&gt; span, stopping at a &lt; with no closing &gt;. Example:
        /// "a&lt;b&gt;c&lt;/b&gt;&lt;br&gt;d" becomes "ac\r\nd". Entities are decoded after
        /// stripping, so a decoded &amp;gt; is never read as a tag end. A literal backslash-n pair
        /// becomes a space.
        /// </summary>
        private string HTML_To_Text(string html)
        {
            string txt = html.Replace("<br>", "\r\n");

            int pos = txt.IndexOf('<');
            while (pos != -1)
            {
                int end = txt.IndexOf('>', pos);
                if (end == -1)
                {
                    break;
                }

                txt = txt.Substring(0, pos) + txt.Substring(end + 1);

                pos = txt.IndexOf('<');
            }

            txt = txt.Replace("&quot;", "\"");
            txt = txt.Replace("&nbsp;", " ");
            txt = txt.Replace("\\n", " ");
            txt = txt.Replace("&gt;", ">");
            txt = txt.Replace("&#039;", "'");

            return txt;
        }

        /// <summary>
        /// Finds the folder whose Name equals the literal and moves the message there; if none
        /// matches, trash_id stays 0. The server's answer is not checked.
        /// </summary>
        public void RemoveMessage(Hashtable msg)
        {
            int trash_id = 0;
            foreach (fenlerenPostmanFolder folder in folders)
            {
                if (folder.Name == "Корзина")
                {
                    trash_id = folder.ID;
                    break;
                }
            }

            {
                string url = string.Format(message_move, msg["MessageId"], trash_id.ToString(), cli_ver);
                SendRequest(url, maxtime);
            }
        }

        /// <summary>
        /// Fills message_move with Replace. Any exception returns false, including the
        /// NullReferenceException from calling IndexOf on the null that SendRequest returns for a
        /// failed request.
        /// </summary>
        public bool MoveMessage(Hashtable msg, fenlerenPostmanFolder folder)
        {
            try
            {
                string id = (string)msg["MessageId"];
                string folderid = folder.ID.ToString();

                string message_req_mod = message_move;
                message_req_mod = message_req_mod.Replace("{0}", id);
                message_req_mod = message_req_mod.Replace("{1}", folderid);
                message_req_mod = message_req_mod.Replace("{2}", cli_ver);

                string respond = SendRequest(message_req_mod, maxtime);

                if (respond.IndexOf("[\"AjaxResponse\",\"OK\"") == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each text field is JSON-escaped and then URL-encoded, because it sits inside a JSON
        /// string within the query. fwd is inserted unchanged as a raw JSON value. This call
        /// bypasses SendRequest: it runs synchronously on the caller's thread and neither waits for
        /// nor blocks the threaded request.
        /// </summary>
        public bool SendMessage(string from, string to, string subj, string body, string fwd)
        {
            string body_escaped = HttpUtility.UrlEncode(JsonEscape(body));

            string message_send_mod = message_send;
            message_send_mod = message_send_mod.Replace("{0}", HttpUtility.UrlEncode(JsonEscape(from)));
            message_send_mod = message_send_mod.Replace("{1}", HttpUtility.UrlEncode(JsonEscape(to)));
            message_send_mod = message_send_mod.Replace("{2}", HttpUtility.UrlEncode(JsonEscape(subj)));
            message_send_mod = message_send_mod.Replace("{3}", body_escaped);
            message_send_mod = message_send_mod.Replace("{4}", fwd);

            message_send_mod = message_send_mod.Replace("{5}", "0");            // includefwd
            message_send_mod = message_send_mod.Replace("{6}", "1");            // send
            message_send_mod = message_send_mod.Replace("{7}", "0");            // draft
            message_send_mod = message_send_mod.Replace("{8}", "0");            // copy
            message_send_mod = message_send_mod.Replace("{9}", "0");            // Receipt
            message_send_mod = message_send_mod.Replace("{10}", "0");           // ReceiptArrived

            string url = srv_addr + message_send_mod.Replace("{11}", cli_ver);

            string response = string.Empty;

            WebRequest request = WebRequest.Create(url);
            request.Headers.Add("Accept-Charset", "windows-1251");
            request.Headers.Add("Cookie", auth_cookie);

            try
            {
                response = GetResponse(request);

                if (response != string.Empty && response.IndexOf("[\"AjaxResponse\",\"OK\"") == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Net.WebException e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Backslashes are doubled first; otherwise the backslashes added by the later replacements
        /// would be doubled too. Example: a"b becomes a\"b.
        /// </summary>
        string JsonEscape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        #region messages_in_session_status

        /// <summary>
        /// MessageId mapped to the mark code sent during this session (2 after MarkMessageAsRead).
        /// It lets messages parsed again from older data show the new state.
        /// </summary>
        Hashtable messages_mark_in_session = new Hashtable();

        public void ResetSession()
        {
            messages_mark_in_session.Clear();
        }

        /// <summary>
        /// For a message marked with code 2 this session, FlagUnread is overwritten with "0",
        /// whatever its parsed data said.
        /// </summary>
        public void PostMessageProcess(Hashtable msg)
        {
            object o = messages_mark_in_session[(string)msg["MessageId"]];
            if (o != null)
            {
                int i = (int)o;
                if (i == 2)
                {
                    msg.Remove("FlagUnread");
                    msg.Add("FlagUnread", "0");
                }
            }
        }

        /// <summary>
        /// Sends mark code 2. SendRequest returns non-null only for replies starting with the OK
        /// marker, so once the mark is recorded, the result is true.
        /// </summary>
        public bool MarkMessageAsRead(Hashtable msg)
        {
            string url = message_mark;
            url = url.Replace("{0}", (string)msg["MessageId"]);
            url = url.Replace("{1}", "2");
            url = url.Replace("{2}", cli_ver);

            string response = SendRequest(url, maxtime);

            if (response == null)
            {
                return false;
            }

            // Removed before Add because Hashtable.Add throws on a duplicate key, as when the same
            // message is marked twice.
            messages_mark_in_session.Remove((string)msg["MessageId"]);
            messages_mark_in_session.Add((string)msg["MessageId"], 2);

            return (response.IndexOf("[\"AjaxResponse\",\"OK\"") == 0);
        }

        #endregion

        /// <summary>
        /// Builds a new folders list from the {...} rows of fList, skipping rows that parse to
        /// nothing. If fList is absent, the existing list is kept.
        /// </summary>
        private void ParseFoldersList()
        {
            object fList = mailbox_params["fList"];
            if (fList != null)
            {
                string fListString = (string)fList;

                List<string> folders_rows = ParseRows(fListString);

                folders = new List<fenlerenPostmanFolder>();
                foreach (string folder_row in folders_rows)
                {
                    Hashtable _data = ParseResponse(folder_row);
                    if (_data.Count > 0)
                    {
                        fenlerenPostmanFolder folder = new fenlerenPostmanFolder(_data);
                        folders.Add(folder);
                    }
                }

            }
        }

        /// <summary>
        /// A flat scanner, not a full JSON parser. It starts at the first '{' and reads "key":
        /// value pairs into string values without unescaping. Quoted values end at the next "," or
        /// ",, or else at the last quote. Bracketed values are cut at their matching bracket and
        /// returned without the outer brackets. Other values run to the next comma. Example:
        /// {"ID":"5","Name":"Inbox"} gives ID="5" and Name="Inbox".
        /// </summary>
        public Hashtable ParseResponse(string response)
        {
            Hashtable _parsed = new Hashtable();

            // search open braket
            int pos = response.IndexOf('{');
            string r = response;
            if (pos >= 0)
            {
                r = response.Substring(pos);
            }

            int i = 0;
            while (i < r.Length)
            {
                if (r[i] == '"')
                {
                    i++;
                    // key name
                    pos = r.IndexOf('"', i);
                    if (pos != -1)
                    {
                        string _key = r.Substring(i, pos - i);
                        i = pos + 1;

                        // value
                        {
                            // A key not followed directly by ':' (e.g. with a space before it)
                            // ends parsing and returns the pairs found so far.
                            if (r[i] != ':')
                            {
                                return _parsed;
                            }
                            i++;    // skip : sign

                            char _close_bracket = ',';
                            char _open_bracket = ',';
                            switch (r[i])
                            {
                                case '"':
                                    _close_bracket = r[i];
                                    i++;
                                    break;
                                case '[':
                                    _close_bracket = ']';
                                    _open_bracket = '[';
                                    i++;
                                    break;
                                case '{':
                                    _close_bracket = '}';
                                    _open_bracket = '{';
                                    i++;
                                    break;
                            }

                            if (_open_bracket != ',')
                            {
                                pos = FindClosingBracket(_open_bracket, _close_bracket, i, r);
                            }
                            else if (_close_bracket == '"')
                            {
                                // A quoted value ends at a quote followed by a comma and the next
                                // key's quote, so a value that contains that sequence is cut
                                // early.
                                pos = r.IndexOf("\",\"", i);
                                if (pos == -1)
                                {
                                    pos = r.IndexOf("\",", i);
                                }
                                if (pos == -1)
                                {
                                    // the last field: up to its closing quote
                                    pos = r.LastIndexOf('"', r.Length - 1, r.Length - i);
                                }
                            }
                            else
                            {
                                pos = r.IndexOf(_close_bracket, i);
                            }

                            if (pos == -1)
                            {
                                // last element
                                pos = r.Length;
                            }

                            if (pos >= 0)
                            {
                                string _val = r.Substring(i, pos - i);
                                i = pos + 1;

                                // Hashtable.Add throws if the same key occurs twice at the scanned
                                // level.
                                _parsed.Add(_key, _val);
                            }
                            else
                            {
                                return _parsed;
                            }
                        }
                    }
                    else
                    {
                        return _parsed;
                    }
                }
                else
                {
                    // not key, just skip
                    i++;
                }
            }

            return _parsed;
        }

        /// <summary>
        /// StartPos is just past the opening bracket, so depth starts at 1. Returns the index of
        /// the matching close, or -1. Example: "[1,[2]],x" from 1: '[' at 3 gives 2, ']' at 5 gives
        /// 1, ']' at 6 gives 0, so 6 is returned. Brackets inside quoted text are counted as well.
        /// </summary>
        private int FindClosingBracket(char o_del, char c_del, int StartPos, string text)
        {
            int pos = StartPos;
            int nested = 1;
            while (pos < text.Length)
            {
                if (text[pos] == o_del)
                {
                    nested++;
                }

                if (text[pos] == c_del)
                {
                    nested--;
                }

                if (nested == 0)
                {
                    return pos;
                }

                pos++;
            }

            return -1;
        }

        /// <summary>
        /// Returns the text between each '{' and the next '}', braces dropped and without nesting.
        /// Example: "{a},{b}" gives ["a","b"]. A '{' with no closing brace is skipped.
        /// </summary>
        private List<string> ParseRows(string response)
        {
            List<string> msgrows = new List<string>();

            int i = 0;
            while (i < response.Length)
            {
                if (response[i] == '{')
                {
                    i++;
                    int pos = response.IndexOf('}', i);
                    if (pos >= 0)
                    {
                        string _val = response.Substring(i, pos - i);
                        i = pos + 1;
                        msgrows.Add(_val);
                    }
                }
                else
                {
                    // not key, just skip
                    i++;
                }
            }

            return msgrows;
        }
    }

    /// <summary>
    /// Built from one fList row parsed by ParseResponse. Absent keys keep their defaults, and the
    /// numeric fields go through int.Parse, which throws FormatException on text that is not a
    /// plain integer.
    /// </summary>
    public class fenlerenPostmanFolder
    {
        public string Name = string.Empty;
        public int Messages = 0;
        public int Size = 0;
        public int ID = 0;
        public int Unread = 0;
        /// <summary>
        /// The cursor that the first Load_Headers call for this folder sends; afterwards it holds
        /// the value returned with the last loaded page.
        /// </summary>
        public string rList = "0";

        /// <summary>
        /// Page number of the last header page Load_Headers completed for this folder.
        /// </summary>
        public int PageLoaded = 0;

        public fenlerenPostmanFolder(Hashtable data)
        {
            object value = data["Messages"];
            if (value != null)
            {
                Messages = int.Parse((string)value);
            }

            value = data["Size"];
            if (value != null)
            {
                Size = int.Parse((string)value);
            }

            value = data["ID"];
            if (value != null)
            {
                ID = int.Parse((string)value);
            }

            value = data["Unread"];
            if (value != null)
            {
                Unread = int.Parse((string)value);
            }

            value = data["Name"];
            if (value != null)
            {
                Name = (string)value;
            }
        }
    }
}
