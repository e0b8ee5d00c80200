// Stand-in for the hosts the PHome service talks to and this machine cannot have: the OME
// console's REST service (under /ome) and the vendor's case server (under /case), served on a
// loopback port from a JSON data file the user writes. See OmeStandIn and CaseServerStandIn.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace PhomeStandIns
{
    /// <summary>
    /// Serves the OME and case server stand-ins on http://127.0.0.1:&lt;port&gt;/.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly HttpListener myListener = new HttpListener();
        private readonly OmeStandIn myOme;
        private readonly CaseServerStandIn myCaseServer;

        public StandInServer(int port, string dataFile)
        {
            Port = port;
            DataFile = dataFile;
            myOme = new OmeStandIn(this);
            myCaseServer = new CaseServerStandIn(this);
            myListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        /// <summary>The JSON data file; read again on every request, so that it can be edited while the server runs.</summary>
        public string DataFile { get; }

        /// <summary>URL paths answered with 503, to make a service look unreachable.</summary>
        public string[] Unavailable { get; set; } = new string[0];

        public CaseServerStandIn CaseServer
        {
            get { return myCaseServer; }
        }

        public JsonObject ReadData()
        {
            return File.Exists(DataFile) ? (JsonObject)JsonNode.Parse(File.ReadAllText(DataFile)) : new JsonObject();
        }

        public void Start()
        {
            myListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (myListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = myListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonNode answer = null;
            int status = 200;
            try
            {
                if (Array.IndexOf(Unavailable, path) >= 0)
                {
                    status = 503;
                }
                else if (path.StartsWith("/ome/"))
                {
                    answer = myOme.Handle(path.Substring(4), context.Request.QueryString);
                }
                else if (path.StartsWith("/case/"))
                {
                    answer = myCaseServer.Handle(context.Request.HttpMethod, path.Substring(5), body);
                }
                else
                {
                    status = 404;
                }
            }
            catch (Exception ex)
            {
                status = ex is StandInException ? ((StandInException)ex).Status : 500;
                answer = new JsonObject { ["error"] = ex.Message };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer == null ? "null" : answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            myListener.Close();
        }
    }

    /// <summary>An error answered with an HTTP status.</summary>
    public class StandInException : Exception
    {
        public StandInException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }
}
