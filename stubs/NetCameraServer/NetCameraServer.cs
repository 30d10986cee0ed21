// Stand-in for the built-in web server of a DORMETRO Wi-Fi document camera (a device): a small
// HTTP server on the address and port given to it, acting as an iZiggi (answers /ipevoapi.cgi)
// or a WS01 (answers /api.cgi only), with the account, password and resolutions given to it.
// It keeps the current resolution and the HID values (power frequency, AE, exposure, focus mode);
// a focus started with command 4 and value 0 reads as Focus Status 1 for FocusTime, then 0.
//
//   mono NetCameraServer.exe --type iZiggi|WS01 --address 127.0.0.1 --port 8080
//        --account admin --password secret --resolutions 1024x768@30,1920x1080@15
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace NetCameraServer
{
    /// <summary>
    /// Serves requests one at a time on a background thread, building each JSON answer under a lock
    /// on the HID values, with 404 for an unknown path or for one the chosen type does not answer.
    /// On /api.cgi an empty query answers Status 1. Otherwise login needs id and pwd to match, and
    /// camlist and get_resolution answer only when logged in. A resolution is switched only when
    /// logged in and listed; any other request for one gets "-1" back. Main reads --name value
    /// pairs and exits with 2 when one is missing.
    /// </summary>
    public class NetCameraServer : IDisposable
    {
        public static readonly TimeSpan FocusTime = TimeSpan.FromMilliseconds(1500);

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly bool m_IsIZiggi;
        private readonly string m_Account, m_Password;
        private readonly string[] m_Resolutions;
        private readonly int[] m_Fps;
        private readonly Dictionary<int, int> m_HidValues = new Dictionary<int, int> { { 1, 1 }, { 2, 0 }, { 3, 8 }, { 4, 0 } };
        private DateTime m_FocusEnds = DateTime.MinValue;
        private string m_Current;

        /// <param name="resolutions">Each "WxH@fps"; the first is the current one.</param>
        public NetCameraServer(string type, string address, int port, string account, string password, params string[] resolutions)
        {
            m_IsIZiggi = string.Equals(type, "iZiggi", StringComparison.OrdinalIgnoreCase);
            if (!m_IsIZiggi && !string.Equals(type, "WS01", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The type is iZiggi or WS01.", "type");
            m_Account = account;
            m_Password = password;
            m_Resolutions = resolutions.Select(r => r.Split('@')[0]).ToArray();
            m_Fps = resolutions.Select(r => int.Parse(r.Split('@')[1])).ToArray();
            m_Current = m_Resolutions.FirstOrDefault();
            m_Listener.Prefixes.Add("http://" + address + ":" + port + "/");
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "NetCameraServer" }.Start();
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                JObject answer;
                lock (m_HidValues)
                    answer = Answer(context.Request.Url.AbsolutePath, context.Request.QueryString);
                byte[] body = Encoding.UTF8.GetBytes(answer == null ? "Not Found" : answer.ToString());
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string path, System.Collections.Specialized.NameValueCollection query)
        {
            if (path == "/ipevoapi.cgi")
                return m_IsIZiggi ? new JObject(new JProperty("Status", 1)) : null;
            if (path == "/set_hid.cgi")
                return m_IsIZiggi ? SetHid(query["command"], query["value"]) : null;
            if (path != "/api.cgi")
                return null;
            if (query.Count == 0)
                return new JObject(new JProperty("Status", 1));

            bool login = query["id"] == m_Account && query["pwd"] == m_Password;
            JObject answer = new JObject(new JProperty("login", login ? 0 : -1));
            if (query["camlist"] == "1" && login)
            {
                answer["CAM"] = new JArray(m_Resolutions.Select((r, i) => new JObject(new JProperty("resolution", r), new JProperty("fps", m_Fps[i]))));
            }
            else if (query["get_resolution"] == "1" && login)
            {
                answer["GET_RESOLUTION"] = new JArray(new JObject(new JProperty("resolution", m_Current)));
            }
            else if (query["resolution"] != null)
            {
                bool known = login && m_Resolutions.Contains(query["resolution"]);
                if (known)
                    m_Current = query["resolution"];
                answer["RESOLUTION"] = new JArray(new JObject(new JProperty("resolution", known ? m_Current : "-1")));
            }
            return answer;
        }

        /// <summary>
        /// Command 10 reads the HID values; 1 to 4 set power frequency, AE, exposure and focus mode.
        /// </summary>
        private JObject SetHid(string command, string value)
        {
            int code, number;
            int.TryParse(command, out code);
            if (code == 10)
            {
                return new JObject(new JProperty("Status", 1), new JProperty("Exposure", m_HidValues[3]), new JProperty("Focus Mode", m_HidValues[4]),
                    new JProperty("Focus Status", DateTime.Now < m_FocusEnds ? 1 : 0), new JProperty("Power Frequency", m_HidValues[1]));
            }
            if (!m_HidValues.ContainsKey(code) || !int.TryParse(value, out number))
                return new JObject(new JProperty("Status", 0));
            m_HidValues[code] = number;
            if (code == 4 && number == 0)
                m_FocusEnds = DateTime.Now + FocusTime;
            return new JObject(new JProperty("Status", 1));
        }

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string[] required = { "type", "address", "port", "account", "password", "resolutions" };
            if (required.Any(o => !options.ContainsKey(o)))
            {
                Console.Error.WriteLine("usage: NetCameraServer.exe --type iZiggi|WS01 --address A --port P --account ID --password PWD --resolutions WxH@fps[,...]");
                return 2;
            }
            using (NetCameraServer server = new NetCameraServer(options["type"], options["address"], int.Parse(options["port"]), options["account"], options["password"], options["resolutions"].Split(',')))
            {
                server.Start();
                Console.WriteLine("listening on " + options["address"] + ":" + options["port"]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
