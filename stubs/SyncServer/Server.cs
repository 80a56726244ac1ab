// Stand-in for the program's sign-in and sync server, which cannot be had here. It answers the
// requests that the data layer's SynchronizationService makes through APIProvider, with the JSON of
// its APIModels, and keeps in memory, per account, the patients, photos and files that the account's
// devices post, with the uploaded bytes, to hand them to the account's other devices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyncServer
{
    /// <summary>
    /// The server on one HttpListener prefix such as "http://127.0.0.1:5123/", answering one request
    /// at a time. Sign-in gives each device its own token; every sync request carries it in the
    /// X-Auth-Token header, which names the account and tells the devices apart.
    /// </summary>
    public class Server : IDisposable
    {
        private const int Locked = 423;
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string Images = "images";
        private const string Files = "files";
        private static readonly string[] Kinds = { "patients", Images, Files };
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private TimeSpan _clockOffset;
        private volatile bool _stopped;

        public Server(string prefix)
        {
            _prefix = prefix.TrimEnd('/') + "/";
            _listener.Prefixes.Add(_prefix);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The server's UTC clock, which stamps every change and answers the clock check.
        /// </summary>
        private DateTime Now
        {
            get { return DateTime.UtcNow + _clockOffset; }
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }

                Answer answer;
                try
                {
                    answer = Handle(context.Request);
                }
                catch (Exception ex)
                {
                    answer = Message(500, ex.Message);
                }

                try
                {
                    Write(context.Response, answer);
                }
                catch (Exception)
                {
                    // The listener itself may have answered and closed the response already, as
                    // it does with 411 for a POST without Content-Length.
                }
            }
        }

        private Answer Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.Trim('/');
            byte[] body;
            using (var stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }

            string route = request.HttpMethod + " " + path;
            if (route == "POST auth/login")
            {
                return Login(Parse(body));
            }

            // Test-only: marks one account's purchase as paid. The real server learns it from its
            // shop; here nothing else, no start option or default, turns it on.
            if (route == "POST test/purchase")
            {
                GetAccount(Parse(body).Value<string>("email")).Aptosphoto = true;
                return Message(200, "Purchase set");
            }

            // Test-only: moves the server's clock by the given seconds, so a test can see the clock
            // check fail; 0 puts it back.
            if (route == "POST test/clock")
            {
                _clockOffset = TimeSpan.FromSeconds(Parse(body).Value<double>("offset_seconds"));
                return Message(200, "Clock moved");
            }

            Session session;
            string token = request.Headers["X-Auth-Token"] ?? string.Empty;
            if (!_sessions.TryGetValue(token, out session) || session.Expires < DateTime.UtcNow)
            {
                return Message(401, "Sign in again");
            }

            Account account = session.Account;

            if (route == "POST sync/check-datetime")
            {
                return CheckDateTime(Parse(body));
            }

            if (route == "POST sync/rollback")
            {
                return Rollback(account, token);
            }

            if (route == "POST sync" || route == "POST sync/deleted")
            {
                if (account.Open != null)
                {
                    return Message(Locked, "Another sync of this account is open");
                }

                JObject json = Parse(body);
                DateTime? since = null;
                string lastSyncDate = json.Value<string>("last_sync_date");
                if (!string.IsNullOrEmpty(lastSyncDate))
                {
                    DateTime date;
                    if (!TryParseDate(lastSyncDate, out date))
                    {
                        return Message(400, "last_sync_date is not in the form " + DateFormat);
                    }
                    since = date;
                }

                if (path == "sync/deleted")
                {
                    return Deleted(account, since);
                }

                var data = json["data"] as JObject;
                string device = json.Value<string>("device_id");
                return data == null ? Pull(account, since, device) : Post(account, token, device, data);
            }

            Match match = Regex.Match(path, "^sync/(?:(upload-image|upload-file|commit|image|file)/)?([^/]*)$");
            string id = match.Groups[2].Value;
            switch (request.HttpMethod + " " + match.Groups[1].Value)
            {
                case "GET ":
                    return SyncInfo(account, id);
                case "POST upload-image":
                    return Upload(account, token, id, Images, request.ContentType, body);
                case "POST upload-file":
                    return Upload(account, token, id, Files, request.ContentType, body);
                case "POST commit":
                    return Commit(account, token, id);
                case "GET image":
                    return Content(account, Images, id);
                case "GET file":
                    return Content(account, Files, id);
            }

            return Message(404, "Not found: " + route);
        }

        /// <summary>
        /// Any e-mail with a non-empty password signs in; the profile is made from the e-mail.
        /// </summary>
        private Answer Login(JObject json)
        {
            string email = json.Value<string>("email");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(json.Value<string>("password")))
            {
                return Message(401, "E-mail and password are required");
            }

            Account account = GetAccount(email);
            string token = Guid.NewGuid().ToString("N");
            var session = new Session { Account = account, Expires = DateTime.UtcNow + TokenLifetime };
            _sessions[token] = session;

            string[] names = email.Split('@')[0].Split('.', '_', '-').Select(n => n.Length > 0 ? char.ToUpperInvariant(n[0]) + n.Substring(1) : n).ToArray();
            string firstName = names[0];
            string lastName = names.Length > 1 ? names[names.Length - 1] : string.Empty;

            return new Answer(200, new
            {
                success = true,
                code = 200,
                message = "Signed in",
                token = token,
                expiration_date = session.Expires,
                user = new
                {
                    id = account.Id,
                    role = "doctor",
                    first_name = firstName,
                    last_name = lastName,
                    full_name = (firstName + " " + lastName).Trim(),
                    email = account.Email
                },
                purchases = new { aptosphoto = account.Aptosphoto }
            });
        }

        private Answer CheckDateTime(JObject json)
        {
            DateTime posted;
            if (!TryParseDate(json.Value<string>("CurrentDateTime"), out posted))
            {
                return Message(400, "CurrentDateTime is not in the form " + DateFormat);
            }

            DateTime now = Now;
            return Data(new
            {
                is_correct = (now - posted).Duration() <= ClockTolerance,
                current_time = now.ToString(DateFormat, CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Everything deleted since the given date, on any of the account's devices.
        /// </summary>
        private Answer Deleted(Account account, DateTime? since)
        {
            Func<string, JObject[]> deleted = kind => account.Items[kind].Values
                .Where(item => item.IsDeleted && (since == null || item.Changed > since))
                .Select(item => item.Dto)
                .ToArray();

            return Data(new { patients = deleted("patients"), images = deleted(Images), files = deleted(Files) });
        }

        /// <summary>
        /// What the account's other devices changed since the given date, as it is now; deletions
        /// are answered by sync/deleted. Photos and files carry the address of their content in
        /// file_data.
        /// </summary>
        private Answer Pull(Account account, DateTime? since, string device)
        {
            Func<string, JObject[]> changed = kind => account.Items[kind].Values
                .Where(item => !item.IsDeleted && item.DeviceId != device && (since == null || item.Changed > since))
                .Select(item => WithFileData(kind, item))
                .ToArray();

            return Data(new { patients = changed("patients"), images = changed(Images), files = changed(Files) });
        }

        /// <summary>
        /// Takes a device's patients, photos or files. Photos and files whose content the server
        /// lacks, or holds with another hash, are required: the sync stays open (Idle) until the
        /// device uploads them and commits, or rolls back. Otherwise it is committed at once.
        /// </summary>
        private Answer Post(Account account, string token, string device, JObject data)
        {
            var sync = new Sync { Id = Guid.NewGuid().ToString("N"), Token = token, DeviceId = device, Data = data };
            foreach (string kind in new[] { Images, Files })
            {
                sync.Required[kind] = Records(data, kind)
                    .Where(dto => !dto.Value<bool>("is_deleted") && NeedsContent(account, kind, dto))
                    .Select(dto => dto.Value<string>("identifier"))
                    .ToArray();
            }

            account.Syncs[sync.Id] = sync;
            if (sync.Required.Values.Any(ids => ids.Length > 0))
            {
                sync.Status = "Idle";
                account.Open = sync;
            }
            else
            {
                Apply(account, sync);
                sync.Status = "Success";
            }

            return new Answer(200, new
            {
                success = true,
                code = 200,
                message = sync.Status == "Idle" ? "Upload the required content, then commit" : "Committed",
                sync_id = sync.Id,
                sync_status = sync.Status,
                required_files = sync.Required[Files],
                data = new { sync_id = sync.Id, sync_status = sync.Status, required_images = sync.Required[Images], required_files = sync.Required[Files] }
            });
        }

        private Answer SyncInfo(Account account, string id)
        {
            Sync sync;
            if (!account.Syncs.TryGetValue(id, out sync))
            {
                return Message(404, "No such sync");
            }

            return Data(new { sync_id = sync.Id, required_images = sync.Required[Images], required_files = sync.Required[Files] });
        }

        /// <summary>
        /// Takes the content of required photos or files of the open sync from a multipart form,
        /// one part per item, named by the item's identifier.
        /// </summary>
        private Answer Upload(Account account, string token, string id, string kind, string contentType, byte[] body)
        {
            Answer refused = RefuseUnlessOpen(account, token, id);
            if (refused != null)
            {
                return refused;
            }

            string fileName = null;
            foreach (var part in ReadParts(contentType, body))
            {
                if (account.Open.Required[kind].Contains(part.Name))
                {
                    account.Open.Uploaded[kind + "/" + part.Name] = part.Content;
                    fileName = part.FileName;
                }
            }

            if (fileName == null)
            {
                return Message(400, "No required content in the upload");
            }

            return Data(new { Name = fileName });
        }

        private Answer Commit(Account account, string token, string id)
        {
            Answer refused = RefuseUnlessOpen(account, token, id);
            if (refused != null)
            {
                return refused;
            }

            Sync sync = account.Open;
            string[] missing = sync.Required.SelectMany(required => required.Value.Where(item => !sync.Uploaded.ContainsKey(required.Key + "/" + item))).ToArray();
            if (missing.Length > 0)
            {
                return Message(400, "Content missing for " + string.Join(", ", missing));
            }

            Apply(account, sync);
            sync.Status = "Success";
            account.Open = null;
            return Data(sync.Id);
        }

        /// <summary>
        /// Drops the open sync of the device that asks, with what it had uploaded.
        /// </summary>
        private Answer Rollback(Account account, string token)
        {
            if (account.Open == null)
            {
                return Message(200, "No sync is open");
            }

            if (account.Open.Token != token)
            {
                return Message(Locked, "Another sync of this account is open");
            }

            account.Open.Status = "Rollback";
            account.Open = null;
            return Message(200, "Rolled back");
        }

        private Answer Content(Account account, string kind, string id)
        {
            Item item;
            if (!account.Items[kind].TryGetValue(id, out item) || item.IsDeleted || item.Content == null)
            {
                return Message(404, "No such content");
            }

            return new Answer(200, null) { Bytes = item.Content };
        }

        private Answer RefuseUnlessOpen(Account account, string token, string id)
        {
            if (account.Open == null || account.Open.Id != id)
            {
                return Message(404, "This sync is not open");
            }

            return account.Open.Token == token ? null : Message(Locked, "Another sync of this account is open");
        }

        /// <summary>
        /// Stores a sync's items as changed now by its device. A deleted patient takes its photos
        /// and files with it.
        /// </summary>
        private void Apply(Account account, Sync sync)
        {
            DateTime now = Now;
            foreach (string kind in Kinds)
            {
                foreach (JObject dto in Records(sync.Data, kind))
                {
                    string id = dto.Value<string>("identifier");
                    var item = new Item { Dto = dto, IsDeleted = dto.Value<bool>("is_deleted"), Changed = now, DeviceId = sync.DeviceId };
                    Item old;
                    byte[] content;
                    if (!item.IsDeleted && kind != "patients")
                    {
                        if (sync.Uploaded.TryGetValue(kind + "/" + id, out content))
                        {
                            item.Content = content;
                            item.Hash = Md5(content);
                        }
                        else if (account.Items[kind].TryGetValue(id, out old))
                        {
                            item.Content = old.Content;
                            item.Hash = old.Hash;
                        }
                    }

                    account.Items[kind][id] = item;

                    if (item.IsDeleted && kind == "patients")
                    {
                        foreach (string childKind in new[] { Images, Files })
                        {
                            foreach (Item child in account.Items[childKind].Values.Where(c => !c.IsDeleted && c.Dto.Value<string>("patient_identifier") == id).ToList())
                            {
                                string childId = child.Dto.Value<string>("identifier");
                                var gone = new JObject { { "identifier", childId }, { "patient_identifier", id }, { "is_deleted", true } };
                                account.Items[childKind][childId] = new Item { Dto = gone, IsDeleted = true, Changed = now, DeviceId = sync.DeviceId };
                            }
                        }
                    }
                }
            }
        }

        private static bool NeedsContent(Account account, string kind, JObject dto)
        {
            Item item;
            return !account.Items[kind].TryGetValue(dto.Value<string>("identifier") ?? string.Empty, out item)
                || item.Content == null
                || !string.Equals(item.Hash, dto.Value<string>("hash"), StringComparison.OrdinalIgnoreCase);
        }

        private JObject WithFileData(string kind, Item item)
        {
            if (kind == "patients" || item.Content == null)
            {
                return item.Dto;
            }

            var dto = (JObject)item.Dto.DeepClone();
            dto["file_data"] = _prefix + "sync/" + (kind == Images ? "image/" : "file/") + dto.Value<string>("identifier");
            return dto;
        }

        private Account GetAccount(string email)
        {
            Account account;
            if (!_accounts.TryGetValue(email, out account))
            {
                account = new Account { Id = _accounts.Count + 1, Email = email };
                _accounts[email] = account;
            }

            return account;
        }

        private static IEnumerable<JObject> Records(JObject data, string kind)
        {
            var records = data[kind] as JArray;
            return records == null ? Enumerable.Empty<JObject>() : records.OfType<JObject>();
        }

        private static bool TryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);
        }

        private static string Md5(byte[] content)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reads a JSON body as it was sent; strings that look like dates stay strings.
        /// </summary>
        private static JObject Parse(byte[] body)
        {
            if (body.Length == 0)
            {
                return new JObject();
            }

            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(body), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private static IEnumerable<Part> ReadParts(string contentType, byte[] body)
        {
            string boundary = Regex.Match(contentType ?? string.Empty, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

            // The first delimiter has no line break before it.
            int start = IndexOf(body, delimiter.Skip(2).ToArray(), 0);
            while (start >= 0)
            {
                int headersStart = start + delimiter.Length - 2;
                int contentStart = IndexOf(body, headerEnd, headersStart);
                int next = contentStart < 0 ? -1 : IndexOf(body, delimiter, contentStart + headerEnd.Length);
                if (next < 0)
                {
                    yield break;
                }

                string headers = Encoding.UTF8.GetString(body, headersStart, contentStart - headersStart);
                contentStart += headerEnd.Length;
                var content = new byte[next - contentStart];
                Array.Copy(body, contentStart, content, 0, content.Length);
                yield return new Part
                {
                    Name = Regex.Match(headers, "[;\\s]name=\"?([^\";\\r\\n]*)\"?").Groups[1].Value,
                    FileName = Regex.Match(headers, "[;\\s]filename=\"?([^\";\\r\\n]*)\"?").Groups[1].Value,
                    Content = content
                };
                start = next + 2;
            }
        }

        private static int IndexOf(byte[] data, byte[] value, int from)
        {
            for (int i = from; i <= data.Length - value.Length; i++)
            {
                int j = 0;
                while (j < value.Length && data[i + j] == value[j])
                {
                    j++;
                }

                if (j == value.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        private static Answer Message(int code, string message)
        {
            return new Answer(code, new { success = code == 200, code = code, message = message });
        }

        private static Answer Data(object data)
        {
            return new Answer(200, new { success = true, code = 200, message = "OK", data = data });
        }

        private static void Write(HttpListenerResponse response, Answer answer)
        {
            byte[] bytes = answer.Bytes ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.Body));
            response.StatusCode = answer.Code;
            response.ContentType = answer.Bytes != null ? "application/octet-stream" : "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Answer
        {
            public Answer(int code, object body)
            {
                Code = code;
                Body = body;
            }

            public int Code { get; private set; }
            public object Body { get; private set; }
            public byte[] Bytes { get; set; }
        }

        private class Account
        {
            public int Id;
            public string Email;
            public bool Aptosphoto;
            public readonly Dictionary<string, Dictionary<string, Item>> Items = Kinds.ToDictionary(kind => kind, kind => new Dictionary<string, Item>());
            public readonly Dictionary<string, Sync> Syncs = new Dictionary<string, Sync>();
            public Sync Open;
        }

        private class Session
        {
            public Account Account;
            public DateTime Expires;
        }

        /// <summary>
        /// One stored patient, photo or file as its device last posted it.
        /// </summary>
        private class Item
        {
            public JObject Dto;
            public bool IsDeleted;
            public byte[] Content;
            public string Hash;
            public DateTime Changed;
            public string DeviceId;
        }

        private class Sync
        {
            public string Id;
            public string Token;
            public string DeviceId;
            public string Status;
            public JObject Data;
            public readonly Dictionary<string, string[]> Required = new Dictionary<string, string[]>();
            public readonly Dictionary<string, byte[]> Uploaded = new Dictionary<string, byte[]>();
        }

        private class Part
        {
            public string Name;
            public string FileName;
            public byte[] Content;
        }
    }
}
