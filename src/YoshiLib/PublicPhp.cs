using System;
using System.IO;
using System.Net;

namespace YoshiLib {
    /// <summary>
    /// This is the outcome passed to OnSendScore. val is "error" on any failure. time is set only
    /// when val holds a server value; otherwise it stays 0.
    /// </summary>
    public class SendScoreResult
    {
        public string val;
        public long time;
    }

    /// <summary>
    /// Acts as an abstraction layer to the php server
    /// </summary>
    public class PublicPhp
    {
        #region event delegate declarations (built as needed)
        /// <summary>
        /// Delegate for asynchronous method calls
        /// </summary>
        public delegate void IsRegisteredEventHandler(int res);
        public delegate void SendScoreEventHandler(SendScoreResult res);
        #endregion

        #region Events (built as needed)
        /// <summary>
        /// Called when a registration check is completed.
        /// Mainly on flash as its blocking so no need to handle when not asn
        /// </summary>
        public event IsRegisteredEventHandler OnIsRegistered;

        /// <summary>
        /// Called when a game result is sent off back
        /// </summary>
        public event SendScoreEventHandler OnSendScore = delegate { };
        #endregion

        #region Member variables
        // The server to connect to
        private string SERVER;

        // current request
        WebRequest req;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a new php connection
        /// </summary>
        /// <param name="server">Base server path</param>
        public PublicPhp(string server)
        {
            // server is the base address. Endpoint names are appended directly, so it must end
            // with the path separator.
            SERVER = server;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Helper function to do a blocking request
        /// </summary>
        /// <param name="request">The request</param>
        /// <returns>The request response</returns>
        private string doRequest(string request)
        {
            WebResponse resp = null;
            try
            {
                // The request is kept in a field so Abort can cancel it. Each new request replaces
                // the one Abort would reach.
                req = WebRequest.Create(request);
                req.Timeout = 10000;
                resp = req.GetResponse();
                StreamReader rdr = new StreamReader(resp.GetResponseStream());
                DebugWriter.WriteLine("got response");
                string ret = rdr.ReadToEnd();
                rdr.Close();
                resp.Close();
                return ret;
            }
            catch (Exception e)
            {
                // problem, so return null
                DebugWriter.WriteLine(e);
                if (resp != null)
                {
                    resp.Close();
                }
                return null;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Tries to abort current request
        /// </summary>
        public void Abort(){
            // Before any request, req is null. The resulting exception, like any other from Abort,
            // is swallowed.
            try{
                req.Abort();
            }catch{}
        }


        /// <summary>
        /// Start sending the game result asynchronously
        /// use OnSendScore to get results
        /// </summary>
        /// <param name="name"></param>
        /// <param name="mac"></param>
        /// <param name="code"></param>
        public void SendScore(string name,string mac,string code)
        {
            req = WebRequest.Create(SERVER + "ingameupdate.php?name=" +Uri.EscapeDataString(name)+ "&mac="+mac+"&code="+code);
            req.Timeout = 10000;
            // The callback gets req as its state, so it works on this request even if the field is
            // replaced meanwhile. It runs on a worker thread, so OnSendScore handlers that touch
            // controls must marshal to the UI thread.
            req.BeginGetResponse(new AsyncCallback(SendScoreComplete),req);
        }

        /// <summary>
        /// Completes the call to send score to server
        /// </summary>
        /// <param name="ar">Our async result</param>
        public void SendScoreComplete(IAsyncResult ar)
        {
            WebRequest _req = (WebRequest)ar.AsyncState;
            WebResponse _res = null;

            SendScoreResult resu = new SendScoreResult();
            resu.val = "error";

            string ret;
            try
            {
                _res = _req.EndGetResponse(ar);
                StreamReader rdr = new StreamReader(_res.GetResponseStream());
                DebugWriter.WriteLine("got response");
                ret = rdr.ReadToEnd();
                rdr.Close();
                _res.Close();
            }
            catch (Exception)
            {
                if (_res != null)
                {
                    _res.Close();
                }
                // OnSendScore starts with an empty delegate, so raising it needs no null check.
                // Every path below raises it exactly once.
                OnSendScore(resu);
                return;
            }
            // The expected body is "value,time" with exactly two fields: "ok,1234" gives val "ok"
            // and time 1234.
            string[] split = ret.Split(',');

            if (split.Length != 2)
            {
                OnSendScore(resu);
                return;
            }

            try
            {
                // time is parsed before val is set, so an unreadable time leaves val as "error".
                resu.time = long.Parse(split[1]);
                resu.val=split[0];
            }
            catch
            {
                resu.val = "error";
                OnSendScore(resu);
                return;
            }

            OnSendScore(resu);
        }
        #endregion
    }
}
