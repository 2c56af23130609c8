// Stand-in for the copier's web interface under /wcd/ (not the device itself): it serves only
// what KonicaWcdClient asks for and keeps a real address book in an XML file.
// Usage: CopierStandIn.exe <addressbook.xml> [ip=127.0.0.1] [port=80] [productName]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace CopierStandIn
{
    public class CopierServer
    {
        private class Session
        {
            public string Token = "";
            public int EditNo;
        }

        private readonly string _bookPath;
        private readonly string _productName;
        private readonly XElement _book;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        // Task number -> the Err_ code of a refused save, or null for a stored one.
        private readonly Dictionary<string, string> _tasks = new Dictionary<string, string>();

        public CopierServer(string bookPath, string ip, int port, string productName)
        {
            _bookPath = bookPath;
            _productName = productName;
            _book = File.Exists(bookPath) ? XElement.Load(bookPath) : new XElement("AddressBook");
            _listener.Prefixes.Add("http://" + ip + ":" + port + "/wcd/");
        }

        public void Start()
        {
            _listener.Start();
            // One request at a time, so the address book and sessions need no lock.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(_listener.GetContext()); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string page = req.Url.AbsolutePath.Substring("/wcd/".Length);
            string query = req.Url.Query.TrimStart('?');
            if (req.HttpMethod == "POST")
            {
                using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) { query = sr.ReadToEnd(); }
            }
            var form = ParseForm(query);

            Session session = null;
            var m = Regex.Match(req.Headers["Cookie"] ?? "", @"(?:^|;\s*)ID=([^;]+)");
            if (m.Success) _sessions.TryGetValue(m.Groups[1].Value, out session);

            int status = 200;
            string type = "text/xml; charset=utf-8";
            string body;
            if (page == "top.xml")
            {
                body = Mfp(new XElement("ProductName", _productName));
            }
            else if (page == "index.html")
            {
                string id = Guid.NewGuid().ToString("N");
                _sessions[id] = new Session();
                ctx.Response.Headers.Add("Set-Cookie", "ID=" + id + "; path=/wcd");
                type = "text/html; charset=utf-8";
                body = "<html><body>Address book</body></html>";
            }
            else if (session == null)
            {
                status = 403;
                type = "text/html; charset=utf-8";
                body = "<html><body>Session expired</body></html>";
            }
            else
            {
                body = HandleSession(page, form, session);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private string HandleSession(string page, Dictionary<string, string> form, Session session)
        {
            switch (page)
            {
                case "abbr.xml":
                    session.Token = Guid.NewGuid().ToString("N");
                    return Mfp(new XElement("Token", session.Token), new XElement("AbbrList", _book.Elements("Abbr")));
                case "abbr_edit.xml":
                    session.Token = Guid.NewGuid().ToString("N");
                    return Mfp(new XElement("Token", session.Token), new XElement("AbbrList", FindEntry(session.EditNo)));
                case "waitmsg":
                    return Mfp(new XElement("RedirectUrl", "waitend"));
                case "abbr_result.xml":
                    string code = _tasks[Get(form, "TaskNo")];
                    return Mfp(new XElement("Function", code == null ? "abbr" : "err"),
                        new XElement("Result", new XElement("Item", new XAttribute("Code", code ?? "Ok_Regist"), code == null ? "Registered" : "Not registered")));
                case "scan.cgi":
                    if (Get(form, "waitend") == "true")
                        return Mfp(new XElement("RedirectUrl", "abbr_result.xml?TaskNo=" + Get(form, "TaskNo")));
                    string func = Get(form, "func");
                    if (func == "PSL_C_ABR_EDI") session.EditNo = ParseInt(Get(form, "H_NUM"));
                    else if (func == "PSL_C_ABR_NEW") session.EditNo = 0;
                    else if (func == "PSL_C_A_SMB_PTR")
                    {
                        string taskNo = (_tasks.Count + 1).ToString();
                        _tasks[taskNo] = SaveSmbEntry(form, session);
                        return Mfp(new XElement("RedirectUrl", "waitmsg"), new XElement("ParamValue", taskNo));
                    }
                    return Mfp(new XElement("RedirectUrl", "abbr_edit.xml"));
            }
            return Mfp(new XElement("Function", "err"), new XElement("Item", new XAttribute("Code", "Err_Page"), page));
        }

        /// <summary>Stores the entry and returns null, or returns the Err_ code of a refusal.</summary>
        private string SaveSmbEntry(Dictionary<string, string> form, Session session)
        {
            if (session.Token == "" || Get(form, "h_token") != session.Token) return "Err_Token";
            session.Token = "";
            string name = Get(form, "T_NAM"), host = Get(form, "T_HOS"), folder = Get(form, "T_DIR");
            if (name == "") return "Err_Name";
            if (host == "") return "Err_Host";
            if (folder == "") return "Err_Folder";

            int no = form.ContainsKey("T_NUM") ? ParseInt(form["T_NUM"]) : 1;
            if (!form.ContainsKey("T_NUM"))
            {
                while (FindEntry(no) != null) no++;
            }
            XElement old = FindEntry(no);
            bool passwordExist = Get(form, "H_PEX") == "true"
                ? Get(form, "P_PAS") != ""
                : (string)old?.Descendants("PasswordExist").FirstOrDefault() == "true";

            var entry = new XElement("Abbr",
                new XElement("AbbrNo", no),
                new XElement("Name", name),
                new XElement("SearchKey", Get(form, "S_SER")),
                new XElement("WellUse", Get(form, "C_WEL") == "WellUse" ? "true" : "false"),
                new XElement("SendConfiguration", new XElement("AddressInfo",
                    new XElement("SendMode", "Smb"),
                    new XElement("SmbMode",
                        new XElement("Host", host),
                        new XElement("User", Get(form, "T_LOG")),
                        new XElement("Folder", folder),
                        new XElement("HostCheckOn", Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$") ? "false" : "true"),
                        new XElement("PasswordExist", passwordExist ? "true" : "false")))));
            old?.Remove();
            _book.Add(entry);
            _book.Save(_bookPath);
            return null;
        }

        private XElement FindEntry(int no)
        {
            return _book.Elements("Abbr").FirstOrDefault(a => ParseInt((string)a.Element("AbbrNo")) == no);
        }

        private static string Mfp(params object[] content)
        {
            return new XElement("MFP", content).ToString(SaveOptions.DisableFormatting);
        }

        private static Dictionary<string, string> ParseForm(string text)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
            }
            return form;
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static string Get(Dictionary<string, string> form, string key)
        {
            string value;
            return form.TryGetValue(key, out value) ? value.Trim() : "";
        }

        private static int ParseInt(string s)
        {
            int n;
            return int.TryParse(s, out n) ? n : 0;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: CopierStandIn.exe <addressbook.xml> [ip=127.0.0.1] [port=80] [productName]");
                Environment.Exit(2);
            }
            string ip = args.Length > 1 ? args[1] : "127.0.0.1";
            int port = args.Length > 2 ? int.Parse(args[2]) : 80;
            new CopierServer(args[0], ip, port, args.Length > 3 ? args[3] : "bizhub C300i").Start();
            Console.WriteLine("Copier stand-in listening on http://" + ip + ":" + port + "/wcd/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
