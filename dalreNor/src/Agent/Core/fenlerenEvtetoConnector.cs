/*
 * Logs in to a remote HTTP service, saves links under the returned session, and posts usage
 * statistics, all on background threads. Login runs in _AuthOnEvteto: it sets evteto_res and
 * auth_code, then raises OnResult. If the private handler fenlerenEvtetoConnector_OnResult is
 * subscribed to OnResult, a successful login starts the private StoreURL, which raises OnEvteto
 * with the outcome. The public StoreURL sends a link request built for the contact's protocol and
 * also reports through OnEvteto. SendStatistics lets only one statistics worker run at a time,
 * using the stat_thread field to coordinate.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.common;
using dalreNor.Net;

namespace Agent.Core
{
	/// <summary>
	/// Класс осуществления AUTH-соединений с EVTETO
	/// </summary>
    public class fenlerenEvtetoConnector
    {
        /// <summary>
        /// Raised on the login worker thread at the end of every attempt, whether it succeeded or
        /// failed, so handlers run off the thread that called AuthOnEvteto.
        /// </summary>
        public event EventHandler OnResult;
        /// <summary>
        /// Receives true when the server accepted the link and false otherwise. It is raised on the
        /// caller's thread by the public StoreURL and on a worker thread by the private one.
        /// </summary>
        public event dalreNorEvent OnEvteto;

        private string evteto_login;
        private string evteto_password;
        /// <summary>
        /// Outcome of the last login or store request, shared between the worker threads. Each
        /// request resets it to false first, so any failure path leaves it false.
        /// </summary>
        private bool evteto_res = false;
        private bool auth_ok = false;
        private string evteto_url = String.Empty;
        /// <summary>
        /// Holds the text after "ERROR|" from the last rejected reply. A successful reply leaves it
        /// unchanged.
        /// </summary>
        private string evteto_code = String.Empty;
        /// <summary>
        /// Session id taken from an "OK|id" login reply. The private StoreURL sends it as
        /// session_id, so a login must succeed before a store.
        /// </summary>
        private string auth_code = String.Empty;



        /// <summary>
        /// Every construction replaces the process-wide certificate policy with MyCertPolicy. That
        /// policy affects all HTTPS requests in the process, not only this object's.
        /// </summary>
        public fenlerenEvtetoConnector(string login, string pass)
        {
            System.Net.ServicePointManager.CertificatePolicy = new MyCertPolicy();
            evteto_login = login;
            evteto_password = pass;
            
        }
        public fenlerenEvtetoConnector()
        {
            System.Net.ServicePointManager.CertificatePolicy = new MyCertPolicy();
        }
        /// <summary>
        /// Encodes each query value so that an &amp; or = inside a login, name or link cannot split
        /// it into extra parameters.
        /// </summary>
        private String UE(String text)
        {
            return HttpUtility.UrlEncode(text);
        }
        /// <summary>
        /// Runs synchronously and blocks the caller until the response or the error arrives. The
        /// request template is picked by the contact owner's protocol ID. A non-200 status or any
        /// exception is reported as false through OnEvteto.
        /// </summary>
        public void StoreURL(String URL, ContactItem from_ci)
        {
            String mask_icq = "http://mobile.example/links_add?link={0}&protocol=icq&password={1}&email={2}&icq_uid={3}&icq_nick={4}";
            String mask_mra = "http://mobile.example/links_add?link={0}&protocol=mra&password={1}&email={2}&mra_uid={3}&mra_email={4}";
            String rurl = String.Empty;
            if(from_ci.owner.GetProtocolID() == "MMP")
                rurl = String.Format(mask_mra, UE(URL), UE(evteto_password), UE(evteto_login), UE(from_ci.ID), UE(from_ci.DisplayName));
            if(from_ci.owner.GetProtocolID() == "ICQ")
                rurl = String.Format(mask_icq, UE(URL), UE(evteto_password), UE(evteto_login), UE(from_ci.ID), UE(from_ci.DisplayName));

            WebRequest wr = WebRequest.Create(rurl);
            bool stored = false;
            try
            {

                HttpWebResponse resp = (HttpWebResponse)wr.GetResponse();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    stored = true;
                }
                // Closed so that stored links do not use up the host's few connections.
                resp.Close();
            }
            catch (WebException e)
            {
                // A WebException caused by an error status still carries a response, which is
                // closed here for the same connection reason as above.
                if (e.Response != null)
                    e.Response.Close();
                stored = false;
            }
            catch
            {
                stored = false;
            }
            if (this.OnEvteto != null)
                OnEvteto(stored);
        }
        /// <summary>
        /// Runs on the login thread. On success it unsubscribes itself before starting the store
        /// thread, so a later OnResult cannot start a second store. On failure it stays subscribed
        /// and does nothing.
        /// </summary>
        private void fenlerenEvtetoConnector_OnResult(object sender, EventArgs e)
        {
            if (evteto_res)
            {
                this.OnResult -= fenlerenEvtetoConnector_OnResult;
                Thread storethr = new Thread(new ThreadStart(this.StoreURL));
                storethr.Start();
            }

        }
        /// <summary>
        /// Sends evteto_url together with auth_code and expects a reply of the form
        /// "STATUS|detail". Any other shape, a non-200 status or an exception leaves evteto_res
        /// false, and OnEvteto is raised in every case.
        /// </summary>
        private void StoreURL()
        {
            String rurl = "https://www.evteto.com/smaper_con.php?opcode=103&session_id={0}&url={1}";

            evteto_res = false;


            rurl = String.Format(rurl, auth_code, HttpUtility.UrlEncode(evteto_url));
            WebRequest wr = WebRequest.Create(rurl);
            try
            {
                HttpWebResponse resp = (HttpWebResponse)wr.GetResponse();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Stream stream = resp.GetResponseStream();
                    String result = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                    // For example, "OK|7" gives two parts and success; "ERROR|x" gives failure and
                    // sets evteto_code to "x". Both "OK" and "OK|a|b" fail the length check, so
                    // evteto_res stays false.
                    String[] _res = result.Split('|');
                    if (_res.Length == 2)
                    {
                        if (_res[0] == "OK")
                        {
                            evteto_res = true;
                        }
                        if (_res[0] == "ERROR")
                        {
                            evteto_res = false;
                            evteto_code = _res[1];
                        }
                    }
                }
                resp.Close();
            }
            catch (Exception)
            {
                evteto_res = false;
            }
            if (OnEvteto != null)
                OnEvteto(evteto_res);
        }
        /// <summary>
        /// Returns immediately. The result arrives only through OnResult, raised from the new
        /// thread.
        /// </summary>
        public void AuthOnEvteto()
        {
            Thread auththread = new Thread(new ThreadStart(_AuthOnEvteto));
            auththread.Start();
        }
        private void _AuthOnEvteto()
        {
            string url = String.Empty;
            url = "https://www.evteto.com/smaper_con.php?opcode=101&uname={0}&password={1}";
            // The id is appended as is, without URL encoding, before String.Format fills in the
            // login and password.
            string tmp = dalreNor.Core.Global.Config["update_id"];
            if (tmp != null)
            {
                url += "&smaper_id=" + tmp;
            }
            url = String.Format(url, HttpUtility.UrlEncode(evteto_login), HttpUtility.UrlEncode(evteto_password));
            evteto_res = false;
            WebRequest wr = WebRequest.Create(url);
            try
            {

                HttpWebResponse resp = (HttpWebResponse)wr.GetResponse();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Stream stream = resp.GetResponseStream();
                    String result = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                    String[] _res = result.Split('|');
                    if (_res.Length == 2)
                    {
                        if (_res[0] == "OK")
                        {
                            // auth_code changes only on an OK reply, so a failed login keeps the
                            // previous session id.
                            auth_code = _res[1];
                            evteto_res = true;
                        }
                        if (_res[0] == "ERROR")
                        {
                            evteto_res = false;
                            evteto_code = _res[1];
                        }
                    }
                }
                resp.Close();

            }
            catch
            {
                evteto_res = false;
            }
            if (this.OnResult != null)
                OnResult(this, new EventArgs());
        }
       


        /// <summary>
        /// Shared between SendStatistics and its worker. A non-null stat_thread means a send is in
        /// progress, and the worker sets it back to null when it finishes.
        /// </summary>
        private fenlerenStatData data;
        private Thread stat_thread;
        public void SendStatistics(fenlerenStatData data_to_send)
        {
            // Calls Global.ApplicationWait repeatedly until the previous worker clears
            // stat_thread. This keeps data from being replaced while that worker is still reading
            // it.
            while (stat_thread != null)
            {
                Global.ApplicationWait();
            }
            data = data_to_send;
            stat_thread = new Thread(new ThreadStart(SendStatistics_Thread));
            stat_thread.Start();
        }
        /// <summary>
        /// Fills the derived fields of data, builds the query, sends it, and acts on the version
        /// field of the reply.
        /// </summary>
        public void SendStatistics_Thread()
        {
            string url = "http://mobile.example//agent_stat?a=wm&b={0}&c={1}&d={2}&e={3}&f={4}&g={5}&h={6}&j={7}&k={8}&m={9}&n={10}&o={11}&p={12}&q={13}&r=0&s={14}&t={15}&u={16}";

            // Encodes data.version in place on the shared object. The ch hash below is therefore
            // computed from the encoded text.
            data.version = HttpUtility.UrlEncode(data.version);

            // A profile containing @ is sent unchanged. Any other profile is replaced by its
            // lowercase MD5 hex string.
            if (data.profile.IndexOf("@") != -1)
                data.hash_identrow = data.profile;
            else
                data.hash_identrow = ComputeHash(data.profile);

            data.timeid = dalreNor.Core.Global.Config["session"];
            data.uid = dalreNor.Core.Global.Config["session_curr"];
            data.lang = dalreNor.Core.Global.Config["interface_langfile"];
            // Example: session_curr "1000" gives tmp 894, so ch is the MD5 of "894" followed by
            // the encoded version and then "wm". A session_curr that is not a number throws here.
            int tmp = int.Parse(data.uid) - 106;
            data.ch = ComputeHash((tmp.ToString()) + (data.version) + ("wm"));

            // Seventeen values fill {0} to {16}; the r parameter is fixed at 0 and the last value,
            // 1, fills u. The screen size comes from the primary screen.
            url = String.Format(url,
                data.version,
                data.model_phone,
                data.timeid,
                data.uid,
                data.protocol,
                data.hash_identrow,
                data.number_mess,
                data.ban_id,
                data.clvar,
                data.lang,
                data.showgroup,
                data.animsm,
                data.mailalarm,
                data.ch,
                Screen.PrimaryScreen.Bounds.Height,
                Screen.PrimaryScreen.Bounds.Width,
                1);


            WebRequest wr = WebRequest.Create(url);
            try
            {
                String newv = GetResponse(wr);
                String[] data_resp = newv.Split('|');
                // The first field is the offered version, and it is ignored if it is "unknown" or
                // equals the running version. For example, "2.1|a|b|c|1" sets update_status to 1,
                // so the user sees a message and the application exits. A reply with fewer than
                // five fields keeps status 0.
                if (data_resp.Length > 1 && data_resp[0] != "unknown" && data_resp[0] != dalreNor.Core.Global.CurrentVersion)
                {
                    int update_status = 0;
                    if (data_resp.Length >= 5)
                        update_status = int.Parse(data_resp[4]);
                    // Status 0 is only a notice, shown at most once per run because
                    // UpdateNotifyShow is cleared afterwards.
                    if (update_status == 0 && dalreNor.Core.Global.UpdateNotifyShow)
                    {
                        System.Windows.Forms.MessageBox.Show(@"Вышла новая версия программы: " + data_resp[0]);
                        dalreNor.Core.Global.UpdateNotifyShow = false;
                    }

                    // Status 1 or 2 means an update is required; after the message box the
                    // application is asked to exit.
                    if (update_status == 2 | update_status == 1)
                    {
                        System.Windows.Forms.MessageBox.Show("Требуется обновление на новую версию программы: " + data_resp[0] + "\r\n Программа завершает работу");
                        System.Windows.Forms.Application.Exit();
                    }
                }
            }
            catch
            {
            }


            // Runs after the catch, so a failed request or a parse error still frees the next
            // SendStatistics call.
            stat_thread = null;
        }
        /// <summary>
        /// Reads the whole body in 1024-byte chunks into memory until Read returns 0 or throws,
        /// then decodes it as code page 1251. It returns an empty string on a non-200 status or any
        /// error.
        /// </summary>
        private String GetResponse(WebRequest request)
        {
            String res = String.Empty;
            try
            {
                HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Stream rrr = resp.GetResponseStream();
                    MemoryStream rst = new MemoryStream();
                    byte[] rd = new byte[1024];
                    while (rrr.CanRead)
                    {
                        try
                        {
                            int rr = rrr.Read(rd, 0, rd.Length);
                            if (rr > 0)
                            {
                                rst.Write(rd, 0, rr);
                            }
                            else
                                break;
                            if (rr == 0)
                                break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                    rst.Seek(0, SeekOrigin.Begin);
                    if (rst.Length > 0)
                    {
                        // GetBuffer can be longer than the data written, so only Length bytes are
                        // decoded.
                        res = Encoding.GetEncoding(1251).GetString(rst.GetBuffer(), 0, (int)rst.Length); ;
                    }

                }
                resp.Close();
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Returns the MD5 of the ASCII bytes of data as 32 lowercase hex characters. Characters
        /// outside ASCII become '?' before hashing.
        /// </summary>
        private string ComputeHash(string data)
        {
            byte[] result = new byte[16];

            System.Security.Cryptography.MD5 hasher = System.Security.Cryptography.MD5.Create();

            byte[] buffer = Encoding.ASCII.GetBytes(data);
            result = hasher.ComputeHash(buffer, 0, buffer.Length);
            return bindata.ByteToHex(result).ToLower();
        }
    }
    /// <summary>
    /// Класс описания данных отправляемой статистики
    /// </summary>
    public class fenlerenStatData
    {
        /// <summary>
        /// Defaults used for fields the caller leaves unset. The worker overwrites hash_identrow,
        /// timeid, uid, lang and ch before sending.
        /// </summary>
        public string profile     = "someone@mobile.example";
        public string hash_identrow = "";
        public string version     = dalreNor.Core.Global.CurrentVersion;
        public string model_phone = "unknown";
        public string timeid      = "";
        public string uid         = "";
        public string protocol    = "0";
        public string number_mess = "0";
        public string ban_id      = "1";
        public string clvar       = "2";
        public string lang        = "0";
        public string showgroup   = "1";
        public string animsm      = "1";
        public string mailalarm   = "1";
        public string ch          = "0";
    }
    /// <summary>
    /// Accepts a server certificate only when certificateProblem is 0, meaning validation reported
    /// no problem.
    /// </summary>
    class MyCertPolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(
                ServicePoint srvPoint, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }
}
