/*
 * Holds a per-user XML settings record and an HTTP client that drives a copier's web interface
 * under /wcd/ to find copiers on the LAN, read the address book and create or update SMB scan
 * destinations. AppConfig loads from and saves to XML under the roaming application-data folder,
 * filling blank fields through ApplyDefaults. Each KonicaWcdClient targets one copier and keeps a
 * session ID that EnsureSession must fetch before address-book calls. UpsertSmbEntry opens an edit
 * form for its token, posts the form, follows the device's wait and result pages, then re-reads
 * the address book to check what was stored. SetupRequest, DiagnosticItem and OperationResult are
 * plain data holders with no logic here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Cache;

namespace KonicaScanPro
{
/// <summary>
/// User settings persisted with XmlSerializer, so every public read/write property here becomes an
/// element in config.xml, and a field missing from an older file keeps its initializer value.
/// </summary>
public class AppConfig
{
    public string CopierIp { get; set; } = "192.168.1.251";
    public string ScanFolder { get; set; } = "";
    public string ShareName { get; set; } = "Scan";
    public string EntryName { get; set; } = "";
    public bool UseHostname { get; set; } = true;
    public string SmbUserName { get; set; } = "";
    public bool UseDedicatedScanUser { get; set; } = false;
    public bool HideDedicatedUserOnLogin { get; set; } = true;
    public bool AutoStartWithWindows { get; set; } = true;
    public bool AutoSyncOnNetworkChange { get; set; } = true;
    public bool NotifyOnNewScan { get; set; } = true;
    public bool PlaySoundOnNewScan { get; set; } = true;
    public bool AutoOpenNewScan { get; set; } = false;
    public int EntryNumber { get; set; } = 0;
    public bool MinimizeToTrayOnClose { get; set; } = true;

    /// <summary>
    /// Creates the settings folder on every read, so callers can open or create the file without
    /// checking the folder first.
    /// </summary>
    public static string ConfigPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KonicaScanPro");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.xml");
        }
    }

    /// <summary>
    /// Any read or deserialize failure is swallowed and falls through to a fresh instance, so a
    /// corrupt or missing file yields defaults rather than an exception.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var serializer = new XmlSerializer(typeof(AppConfig));
                using (var fs = File.OpenRead(ConfigPath))
                {
                    var cfg = (AppConfig)serializer.Deserialize(fs);
                    // The file may hold empty strings for some fields, so blanks are refilled
                    // after loading as well as for new instances.
                    cfg.ApplyDefaults();
                    return cfg;
                }
            }
        }
        catch { }
        var def = new AppConfig();
        def.ApplyDefaults();
        return def;
    }

    /// <summary>
    /// Overwrites the whole file; errors are swallowed, so callers get no signal that the write
    /// failed.
    /// </summary>
    public void Save()
    {
        try
        {
            var serializer = new XmlSerializer(typeof(AppConfig));
            using (var fs = File.Create(ConfigPath))
            {
                serializer.Serialize(fs, this);
            }
        }
        catch { }
    }

    /// <summary>
    /// Only blank or whitespace values are replaced, so anything the user set is kept.
    /// </summary>
    public void ApplyDefaults()
    {
        if (string.IsNullOrWhiteSpace(CopierIp)) { CopierIp = "192.168.1.251"; }
        if (string.IsNullOrWhiteSpace(ShareName)) { ShareName = "Scan"; }
        if (string.IsNullOrWhiteSpace(ScanFolder)) { ScanFolder = WindowsSetupService.DetectDefaultScanFolder(); }
        if (string.IsNullOrWhiteSpace(EntryName))
        {
            var host = Environment.MachineName.ToUpperInvariant();
            // Short names get a prefix, long ones are cut: machine "PC01" gives "SCAN-PC01", while
            // a 20-character name keeps its first 18 characters with no prefix.
            EntryName = host.Length > 18 ? host.Substring(0, 18) : ("SCAN-" + host);
            if (EntryName.Length > 24) { EntryName = EntryName.Substring(0, 24); }
        }
        if (string.IsNullOrWhiteSpace(SmbUserName)) { SmbUserName = Environment.UserName; }
    }
}

/// <summary>
/// One address-book record as parsed from the copier's abbr.xml or abbr_edit.xml; the SMB fields
/// stay empty when the record has no SmbMode element.
/// </summary>
public class AddressBookEntry
{
    public int AbbrNo { get; set; }
    public string Name { get; set; } = "";
    public string SendMode { get; set; } = "";
    public string Host { get; set; } = "";
    public string User { get; set; } = "";
    public string Folder { get; set; } = "";
    public string SearchKey { get; set; } = "Abc";
    public bool HostCheckOn { get; set; }
    public bool PasswordExist { get; set; }
    public bool WellUse { get; set; }

    /// <summary>
    /// Example: AbbrNo 3, Name "SCAN-PC01", Host "PC01", Folder "Scan", User "scanuser",
    /// HostCheckOn true gives "#3 SCAN-PC01  -&gt;  \\PC01\Scan  (User: scanuser, Hostname)".
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            string mode = HostCheckOn ? "Hostname" : "IP";
            return string.Format("#{0} {1}  ->  \\\\{2}\\{3}  (User: {4}, {5})", AbbrNo, Name, Host, Folder, User, mode);
        }
    }
}

/// <summary>
/// Result of a single probe; Reachable stays false unless the top page answered with an &lt;MFP&gt;
/// document.
/// </summary>
public class CopierInfo
{
    public bool Reachable { get; set; }
    public string Ip { get; set; } = "";
    public string ProductName { get; set; } = "Konica Minolta";
}

/// <summary>
/// Talks to one copier over plain HTTP with form posts and XML replies; the session field is per
/// instance, and discovery creates a separate instance for each probed address.
/// </summary>
public class KonicaWcdClient
{
    private readonly string _copierIp;
    private readonly int _timeoutMs;
    /// <summary>
    /// Empty until EnsureSession succeeds; while empty, requests carry no ID cookie.
    /// </summary>
    private string _sessionId = "";

    public KonicaWcdClient(string copierIp, int timeoutMs = 10000)
    {
        _copierIp = (copierIp ?? "").Trim();
        _timeoutMs = timeoutMs;
    }

    private string BaseUrl => "http://" + _copierIp + "/wcd/";

    /// <summary>
    /// The session ID goes first when known; the rest are fixed browser-like cookies, with usr
    /// naming the page context (address-book calls pass "C_ABR", the probe passes an empty value).
    /// </summary>
    private string BuildCookieHeader(string usr = "C_ABR")
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(_sessionId))
        {
            sb.Append("ID=").Append(_sessionId).Append("; ");
        }
        sb.Append("pf=PC; selno=Auto; lang=En; favmode=false; vm=Html; uatype=NN; bv=Chrome/120; ");
        sb.Append("usr=").Append(usr).Append("; param=; abbrCheckCookieFlg=false");
        return sb.ToString();
    }

    /// <summary>
    /// Redirects are not followed so the Set-Cookie header of the first response stays visible to
    /// SendGet; keep-alive and caching are off so each call opens a fresh, uncached connection.
    /// </summary>
    private HttpWebRequest CreateRequest(string relativePath, string method, string usr = "C_ABR")
    {
        var req = (HttpWebRequest)WebRequest.Create(BaseUrl + relativePath);
        req.Method = method;
        req.Timeout = _timeoutMs;
        req.ReadWriteTimeout = _timeoutMs;
        req.AllowAutoRedirect = false;
        req.KeepAlive = false;
        req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Chrome/120.0.0.0";
        req.Headers["Cookie"] = BuildCookieHeader(usr);
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        return req;
    }

    /// <summary>
    /// Returns the body as UTF-8 text and hands back the raw Set-Cookie header (empty if none); a
    /// non-success status makes GetResponse throw a WebException to the caller.
    /// </summary>
    private string SendGet(string relativePath, out string setCookieHeader, string usr = "C_ABR")
    {
        setCookieHeader = "";
        var req = CreateRequest(relativePath, "GET", usr);
        using (var resp = (HttpWebResponse)req.GetResponse())
        {
            setCookieHeader = resp.Headers["Set-Cookie"] ?? "";
            using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Posts the body as URL-encoded form data; ContentLength is set from the UTF-8 byte count, not
    /// the character count, so non-ASCII values are sent in full.
    /// </summary>
    private string SendPost(string relativePath, string formBody, string usr = "C_ABR")
    {
        var req = CreateRequest(relativePath, "POST", usr);
        req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(formBody);
        req.ContentLength = bytes.Length;
        using (var reqStream = req.GetRequestStream())
        {
            reqStream.Write(bytes, 0, bytes.Length);
        }
        using (var resp = (HttpWebResponse)req.GetResponse())
        {
            using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Returns false on timeout, refusal or any socket error, so callers treat every failure as
    /// "port closed".
    /// </summary>
    public static bool TestPort(string host, int port, int timeoutMs = 2000)
    {
        try
        {
            using (var client = new TcpClient())
            {
                var res = client.BeginConnect(host, port, null, null);
                // The wait is bounded by timeoutMs; EndConnect is only reached after the handle
                // signals and rethrows a refused connection, which the catch turns into false.
                if (!res.AsyncWaitHandle.WaitOne(timeoutMs, false))
                {
                    return false;
                }
                client.EndConnect(res);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Never throws: a network error, non-XML reply or parse failure all end as Reachable = false.
    /// </summary>
    public CopierInfo ProbeDevice()
    {
        var info = new CopierInfo { Ip = _copierIp, Reachable = false };
        try
        {
            string xml = SendGet("top.xml", out _, "");
            // A reply counts as a copier only if it contains an <MFP> root, which filters out
            // other web servers on port 80.
            if (!string.IsNullOrEmpty(xml) && xml.Contains("<MFP>"))
            {
                info.Reachable = true;
                var doc = XDocument.Parse(xml);
                var root = doc.Root;
                string prodName = (string)root?.Element("ProductName");
                if (!string.IsNullOrWhiteSpace(prodName))
                {
                    info.ProductName = "Konica Minolta " + prodName.Trim();
                }
            }
        }
        catch
        {
            info.Reachable = false;
        }
        return info;
    }

    /// <summary>
    /// Scans hosts .1 to .254 of the local /24 range; a blank or non-four-part address returns an
    /// empty list without scanning.
    /// </summary>
    public static List<CopierInfo> DiscoverCopiersOnSubnet(string localLanIp, Action<string> progress = null)
    {
        var found = new List<CopierInfo>();
        if (string.IsNullOrWhiteSpace(localLanIp)) { return found; }

        var parts = localLanIp.Split('.');
        if (parts.Length != 4) { return found; }

        string prefix = parts[0] + "." + parts[1] + "." + parts[2] + ".";
        object lockObj = new object();
        int scanned = 0;

        // Up to 40 addresses are checked at once; each first gets a 350 ms port-80 check, and only
        // open ports pay for the slower 1.5 s HTTP probe.
        var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 40 };
        System.Threading.Tasks.Parallel.For(1, 255, options, (i) =>
        {
            string ip = prefix + i.ToString();
            if (TestPort(ip, 80, 350))
            {
                var client = new KonicaWcdClient(ip, 1500);
                var info = client.ProbeDevice();
                if (info.Reachable)
                {
                    // List<T> is not safe for concurrent Add, so writes from parallel iterations
                    // are serialized here.
                    lock (lockObj)
                    {
                        found.Add(info);
                    }
                }
            }

            // The counter is shared by all iterations; with 254 hosts, progress fires at 25, 50, …
            // 250, so the last message reads 250/254.
            int count = Interlocked.Increment(ref scanned);
            if (progress != null && (count % 25 == 0))
            {
                progress("Đang quét mạng LAN... (" + count + "/254)");
            }
        });

        // Sorted as strings, so "x.x.x.10" comes before "x.x.x.2".
        return found.OrderBy(x => x.Ip).ToList();
    }

    /// <summary>
    /// Must run before address-book calls, since those requests rely on the ID cookie; it
    /// overwrites any earlier session ID.
    /// </summary>
    public void EnsureSession()
    {
        string setCookie = "";
        // Request index.html to get the ID session cookie
        SendGet("index.html?access=ABR_ABR", out setCookie, "C_ABR");
        // Takes the ID value up to the first ';', ',' or whitespace, e.g. "ID=abc123; path=/"
        // gives "abc123"; no match throws.
        var m = Regex.Match(setCookie ?? "", @"ID=([^;,\s]+)");
        if (!m.Success)
        {
            throw new Exception("Không lấy được phiên kết nối (Session ID) từ máy photo " + _copierIp);
        }
        _sessionId = m.Groups[1].Value;
    }

    /// <summary>
    /// Calls EnsureSession, reads the whole address book and returns it sorted by number; token
    /// receives the page's Token element or an empty string.
    /// </summary>
    public List<AddressBookEntry> GetAddressBook(out string token)
    {
        token = "";
        EnsureSession();

        string xml = SendGet("abbr.xml", out _, "C_ABR");
        // A missing <MFP> root is reported as the address book being unavailable rather than
        // parsed.
        if (string.IsNullOrEmpty(xml) || !xml.Contains("<MFP>"))
        {
            throw new Exception("Máy photo không trả về danh bạ (abbr.xml). Kiểm tra xem Public User có được bật không.");
        }

        var doc = XDocument.Parse(xml);
        token = (string)doc.Root?.Element("Token") ?? "";

        var list = new List<AddressBookEntry>();
        foreach (var abbr in doc.Descendants("Abbr"))
        {
            var entry = new AddressBookEntry();
            // A missing or non-numeric AbbrNo becomes 0, so such records sort first.
            entry.AbbrNo = ParseInt((string)abbr.Element("AbbrNo"));
            entry.Name = ((string)abbr.Element("Name") ?? "").Trim();
            entry.SearchKey = ((string)abbr.Element("SearchKey") ?? "Abc").Trim();
            entry.WellUse = string.Equals((string)abbr.Element("WellUse"), "true", StringComparison.OrdinalIgnoreCase);

            var sendConfig = abbr.Element("SendConfiguration");
            if (sendConfig != null)
            {
                var addrInfo = sendConfig.Element("AddressInfo");
                if (addrInfo != null)
                {
                    entry.SendMode = ((string)addrInfo.Element("SendMode") ?? "").Trim();
                    var smb = addrInfo.Element("SmbMode");
                    if (smb != null)
                    {
                        entry.Host = ((string)smb.Element("Host") ?? "").Trim();
                        entry.User = ((string)smb.Element("User") ?? "").Trim();
                        entry.Folder = ((string)smb.Element("Folder") ?? "").Trim();
                        entry.HostCheckOn = string.Equals((string)smb.Element("HostCheckOn"), "true", StringComparison.OrdinalIgnoreCase);
                        entry.PasswordExist = string.Equals((string)smb.Element("PasswordExist"), "true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            list.Add(entry);
        }

        return list.OrderBy(e => e.AbbrNo).ToList();
    }

    /// <summary>
    /// Selecting the entry by posting the edit function makes the following abbr_edit.xml request
    /// return that record and a fresh token; returns null when no record there has the requested
    /// number.
    /// </summary>
    public AddressBookEntry GetEntryDetail(int abbrNo, out string token)
    {
        EnsureSession();
        SendPost("scan.cgi", "func=PSL_C_ABR_EDI&H_NUM=" + abbrNo + "&H_AKI=Public&H_FAV=", "C_ABR");
        string xml = SendGet("abbr_edit.xml", out _, "C_ABR");
        // No <MFP> check here, so a non-XML reply surfaces as an XmlException from Parse.
        var doc = XDocument.Parse(xml);
        token = (string)doc.Root?.Element("Token") ?? "";

        var abbr = doc.Descendants("Abbr").FirstOrDefault(x => ParseInt((string)x.Element("AbbrNo")) == abbrNo);
        if (abbr == null) { return null; }

        var smb = abbr.Element("SendConfiguration")?.Element("AddressInfo")?.Element("SmbMode");
        var entry = new AddressBookEntry();
        entry.AbbrNo = abbrNo;
        entry.Name = ((string)abbr.Element("Name") ?? "").Trim();
        // Forced to "Smb" regardless of what the device holds, since only SMB fields are read.
        entry.SendMode = "Smb";
        entry.SearchKey = ((string)abbr.Element("SearchKey") ?? "Abc").Trim();
        entry.WellUse = string.Equals((string)abbr.Element("WellUse"), "true", StringComparison.OrdinalIgnoreCase);
        entry.Host = ((string)smb?.Element("Host") ?? "").Trim();
        entry.User = ((string)smb?.Element("User") ?? "").Trim();
        entry.Folder = ((string)smb?.Element("Folder") ?? "").Trim();
        entry.HostCheckOn = string.Equals((string)smb?.Element("HostCheckOn"), "true", StringComparison.OrdinalIgnoreCase);
        entry.PasswordExist = string.Equals((string)smb?.Element("PasswordExist"), "true", StringComparison.OrdinalIgnoreCase);
        return entry;
    }

    /// <summary>
    /// Creates an entry when existingAbbrNo is 0 or less, otherwise edits that number; after
    /// posting it re-reads the address book and throws unless host and folder match what was sent.
    /// </summary>
    public AddressBookEntry UpsertSmbEntry(int existingAbbrNo, string displayName, string hostOrIp, string shareFolder,
        string smbUser, string smbPassword, bool changePassword, bool markWellUse, Action<string> log = null)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("Tên hiển thị trên máy photo không được để trống.");
        }
        // Names longer than 24 characters are cut, e.g. a 30-character name keeps its first 24.
        if (displayName.Length > 24)
        {
            displayName = displayName.Substring(0, 24);
        }
        if (string.IsNullOrWhiteSpace(hostOrIp))
        {
            throw new ArgumentException("Host/IP máy tính không được để trống.");
        }
        if (string.IsNullOrWhiteSpace(shareFolder))
        {
            throw new ArgumentException("Tên thư mục share không được để trống.");
        }

        string token;
        string originalName = "";
        string originalHost = "";
        string originalSearchKey = "Abc";

        bool isNew = existingAbbrNo <= 0;
        if (isNew)
        {
            EnsureSession();
            if (log != null) { log("Đang mở biểu mẫu đăng ký địa chỉ SMB mới trên máy photo..."); }
            // Opening the new-entry form is what makes abbr_edit.xml supply the token required by
            // the save post below.
            SendPost("scan.cgi", "func=PSL_C_ABR_NEW&H_SMO=Smb&H_AKI=Public&H_FAV=", "C_ABR");
            string xmlEdit = SendGet("abbr_edit.xml", out _, "C_ABR");
            token = (string)XDocument.Parse(xmlEdit).Root?.Element("Token") ?? "";
            // The password field is always sent for new entries, whatever the caller passed.
            changePassword = true; // new entries need password
        }
        else
        {
            if (log != null) { log("Đang mở địa chỉ #" + existingAbbrNo + " trên máy photo để cập nhật..."); }
            // For edits, the current name, host and search key are kept to fill the form's
            // original-value fields (B_Name, B_Dest, S_SER).
            var current = GetEntryDetail(existingAbbrNo, out token);
            if (current == null)
            {
                throw new Exception("Không tìm thấy địa chỉ #" + existingAbbrNo + " trên máy photo.");
            }
            originalName = current.Name;
            originalHost = current.Host;
            if (!string.IsNullOrWhiteSpace(current.SearchKey)) { originalSearchKey = current.SearchKey; }
        }

        // Both branches need a token; saving without one is not attempted.
        if (string.IsNullOrEmpty(token))
        {
            throw new Exception("Không lấy được mã xác thực (Token) từ máy photo.");
        }

        var form = new List<KeyValuePair<string, string>>();
        form.Add(new KeyValuePair<string, string>("func", "PSL_C_A_SMB_PTR"));
        form.Add(new KeyValuePair<string, string>("h_token", token));
        form.Add(new KeyValuePair<string, string>("H_NUM", isNew ? "new" : existingAbbrNo.ToString()));
        form.Add(new KeyValuePair<string, string>("H_AKI", "Public"));
        form.Add(new KeyValuePair<string, string>("H_FAV", ""));
        form.Add(new KeyValuePair<string, string>("H_Kind", "Smb"));
        form.Add(new KeyValuePair<string, string>("B_Name", originalName));
        form.Add(new KeyValuePair<string, string>("B_Dest", originalHost));
        form.Add(new KeyValuePair<string, string>("T_NAM", displayName));
        form.Add(new KeyValuePair<string, string>("C_LANG", "Other"));
        form.Add(new KeyValuePair<string, string>("T_FURI", displayName));
        form.Add(new KeyValuePair<string, string>("S_SER", originalSearchKey));
        form.Add(new KeyValuePair<string, string>("T_HOS", hostOrIp.Trim()));
        // Leading slashes are removed, so "\\Scan" or "/Scan" is sent as "Scan"; the same trimmed
        // value is used in the check below.
        form.Add(new KeyValuePair<string, string>("T_DIR", shareFolder.Trim().TrimStart('\\', '/')));
        form.Add(new KeyValuePair<string, string>("T_LOG", (smbUser ?? "").Trim()));
        form.Add(new KeyValuePair<string, string>("H_PEX", changePassword ? "true" : "false"));
        form.Add(new KeyValuePair<string, string>("R_REF", "Level"));
        form.Add(new KeyValuePair<string, string>("S_LEV", "0"));

        // New entries ask the device to pick a free number; edits pin the existing one.
        if (isNew)
        {
            form.Add(new KeyValuePair<string, string>("R_NUM_", "Space"));
        }
        else
        {
            form.Add(new KeyValuePair<string, string>("R_NUM_" + existingAbbrNo, "Direct"));
            form.Add(new KeyValuePair<string, string>("T_NUM", existingAbbrNo.ToString()));
        }

        if (markWellUse)
        {
            form.Add(new KeyValuePair<string, string>("C_WEL", "WellUse"));
        }

        // Without this field the password stored on the device is left unchanged.
        if (changePassword)
        {
            form.Add(new KeyValuePair<string, string>("P_PAS", smbPassword ?? ""));
        }

        // Keys and values are percent-encoded with EscapeDataString, e.g. a space becomes "%20"
        // and "\" becomes "%5C".
        string body = string.Join("&", form.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        if (log != null) { log("Đang gửi cấu hình [" + displayName + " -> \\\\" + hostOrIp + "\\" + shareFolder + "] lên máy photo " + _copierIp + "..."); }

        string xml = SendPost("scan.cgi", body, "C_ABR");
        HandleWaitAndResult(xml, log);

        // Verify directly from device
        var list = GetAddressBook(out _);
        AddressBookEntry verify = null;
        if (!isNew)
        {
            verify = list.FirstOrDefault(e => e.AbbrNo == existingAbbrNo);
        }
        else
        {
            // A new entry's number is unknown, so the last record matching name and host
            // case-insensitively is taken as the one just added.
            verify = list.LastOrDefault(e => string.Equals(e.Name, displayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Host, hostOrIp.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        if (verify == null)
        {
            throw new Exception("Đã gửi yêu cầu nhưng không xác minh được địa chỉ sau khi lưu trên máy photo.");
        }
        if (!string.Equals(verify.Host, hostOrIp.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(verify.Folder, shareFolder.Trim().TrimStart('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Máy photo chưa lưu đúng thông tin (hiện tại: Host=" + verify.Host + ", Folder=" + verify.Folder + ").");
        }

        if (log != null)
        {
            log("Xác minh trên máy photo THÀNH CÔNG: #" + verify.AbbrNo + " " + verify.Name
                + " -> \\\\" + verify.Host + "\\" + verify.Folder + " (HostCheckOn=" + verify.HostCheckOn
                + ", PasswordExist=" + verify.PasswordExist + ")");
        }
        return verify;
    }

    /// <summary>
    /// Interprets the save reply: empty throws, non-XML is treated as accepted, a wait redirect is
    /// polled to its result, and other XML is scanned for error codes.
    /// </summary>
    private void HandleWaitAndResult(string xmlResponse, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(xmlResponse))
        {
            throw new Exception("Máy photo trả về phản hồi rỗng.");
        }
        if (!xmlResponse.Contains("<MFP>"))
        {
            // A short pause gives the device time before the caller re-reads the address book.
            Thread.Sleep(400);
            if (log != null) { log("Máy photo đã tiếp nhận cấu hình, đang xác minh lại danh bạ..."); }
            return;
        }

        var xml = XDocument.Parse(xmlResponse);
        string redirect = (string)xml.Root?.Element("RedirectUrl") ?? "";
        string taskNo = (string)xml.Root?.Element("ParamValue") ?? "";

        // Polls up to 30 times, 300 ms apart; if the device still says waitmsg after all attempts,
        // this returns without throwing and the caller's check decides.
        if (redirect == "waitmsg" && !string.IsNullOrEmpty(taskNo))
        {
            for (int attempt = 0; attempt < 30; attempt++)
            {
                Thread.Sleep(300);
                string wait = SendPost("waitmsg", "TaskNo=" + Uri.EscapeDataString(taskNo), "C_ABR");
                if (!wait.Contains("<MFP>")) { break; }
                XDocument waitDoc = XDocument.Parse(wait);
                string waitRedirect = (string)waitDoc.Root?.Element("RedirectUrl") ?? "";

                if (waitRedirect != "waitmsg")
                {
                    Thread.Sleep(100);
                    // The waitend post asks for the result page URL; an empty URL or non-XML reply
                    // ends the wait quietly.
                    string endStr = SendPost("scan.cgi", "waitend=true&TaskNo=" + Uri.EscapeDataString(taskNo), "C_ABR");
                    if (!endStr.Contains("<MFP>")) { break; }

                    XDocument endDoc = XDocument.Parse(endStr);
                    string resultUrl = (string)endDoc.Root?.Element("RedirectUrl") ?? "";
                    if (string.IsNullOrEmpty(resultUrl)) { break; }

                    // The result page may redirect to "progress"; it is fetched again up to 20
                    // times, 300 ms apart, until a final page arrives.
                    for (int c = 0; c < 20; c++)
                    {
                        string res = SendGet(resultUrl, out _, "C_ABR");
                        if (!res.Contains("<MFP>")) { break; }

                        XDocument resDoc = XDocument.Parse(res);
                        string resultRedirect = (string)resDoc.Root?.Element("RedirectUrl") ?? "";
                        if (resultRedirect == "progress")
                        {
                            Thread.Sleep(300);
                            resultUrl = "progress";
                            continue;
                        }

                        // Each item becomes its Code attribute plus its text; items with neither
                        // reduce to a single space and are dropped.
                        List<string> itemTexts = resDoc.Descendants("Item")
                            .Select(x => x.Attribute("Code")?.Value + " " + x.Value).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

                        bool hasError = itemTexts.Any(s => s.IndexOf("Err", StringComparison.OrdinalIgnoreCase) >= 0);
                        // Throws only when the page's Function is "err" and at least one item
                        // mentions "Err"; any other final page counts as saved.
                        if ((string)resDoc.Root?.Element("Function") == "err" && hasError)
                        {
                            throw new Exception("Máy photo báo lỗi: " + string.Join("; ", itemTexts));
                        }

                        if (log != null) { log("Máy photo đã xử lý lưu xong."); }
                        break;
                    }
                    break;
                }
            }
            return;
        }

        // Reached for XML replies without a wait task; any "Err_" text anywhere in the reply is
        // treated as a rejection.
        if (xmlResponse.IndexOf("Err_", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var errors = xml.Descendants("Item").Select(x => x.Value).Where(s => !string.IsNullOrEmpty(s));
            throw new Exception("Máy photo từ chối lưu: " + string.Join("; ", errors));
        }
    }

    /// <summary>
    /// Trims before parsing, so " 12 " gives 12; null, blank or non-numeric input gives 0.
    /// </summary>
    private static int ParseInt(string s)
    {
        int n;
        if (int.TryParse((s ?? "").Trim(), out n)) { return n; }
        return 0;
    }
}

/// <summary>
/// Severity levels for diagnostic results, from passing to failing.
/// </summary>
public enum DiagSeverity
{
    Ok,
    Warning,
    Error
}

/// <summary>
/// One diagnostic line: a short title and summary plus longer detail text.
/// </summary>
public class DiagnosticItem
{
    public DiagSeverity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// Input bundle for a setup run; TargetAbbrNo 0 fits UpsertSmbEntry's rule that 0 or less means a
/// new entry.
/// </summary>
public class SetupRequest
{
    public string CopierIp { get; set; } = "192.168.1.251";
    public string ScanFolder { get; set; } = @"E:\Scan";
    public string ShareName { get; set; } = "Scan";
    public string SmbUserName { get; set; } = "";
    public string SmbPassword { get; set; } = "";
    public bool UseDedicatedScanUser { get; set; } = false;
    public bool HideDedicatedUserOnLogin { get; set; } = true;
    public bool UseHostname { get; set; } = true;
    public string EntryName { get; set; } = "";
    public bool MarkWellUse { get; set; } = true;
    public bool ChangePasswordOnCopier { get; set; } = false;
    public bool RegisterOnCopier { get; set; } = true;
    public int TargetAbbrNo { get; set; } = 0;
}

/// <summary>
/// Outcome of an operation with collected log lines; RegisteredAbbrNo stays 0 unless a number is
/// set.
/// </summary>
public class OperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<string> Logs { get; set; } = new List<string>();
    public int RegisteredAbbrNo { get; set; } = 0;
}
}
