// 3CX phone system stand-in for tries and tests, not part of the program: the login endpoint, the
// phone book (/xapi/v1/Contacts) and the active calls (/xapi/v1/ActiveCalls) of one user, all in
// memory; /stub/calls places (POST) and ends (DELETE /stub/calls/{id}) calls, outside the 3CX API.
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Egw3cxStubs;

public class ThreeCxStub : StubServer
{
    private const int TokenSeconds = 60;

    private readonly string _user;
    private readonly string _password;
    private readonly Dictionary<string, DateTime> _tokens = new();
    private readonly List<JObject> _contacts = new();
    private readonly List<JObject> _calls = new();
    private int _lastCallId;
    private int _lastContactId;

    public ThreeCxStub(string user, string password, int port) : base(port)
    {
        _user = user;
        _password = password;
    }

    public int PlaceCall(string caller, string callee, string status)
    {
        lock (_calls)
        {
            _calls.Add(new JObject { ["Id"] = ++_lastCallId, ["Caller"] = caller, ["Callee"] = callee, ["Status"] = status });
            return _lastCallId;
        }
    }

    public void EndCall(int id)
    {
        lock (_calls) _calls.RemoveAll(c => (int)c["Id"]! == id);
    }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath;
        var method = req.HttpMethod;

        if (method == "POST" && path == "/webclient/api/Login/GetAccessToken")
        {
            var login = JObject.Parse(ReadBody(req));
            if ((string?)login["Username"] != _user || (string?)login["Password"] != _password)
            {
                Reply(resp, 401);
                return;
            }
            var token = Guid.NewGuid().ToString("N");
            lock (_tokens) _tokens[token] = DateTime.Now.AddSeconds(TokenSeconds);
            Json(resp, 200, new JObject
            {
                ["Status"] = "AuthSuccess",
                ["Token"] = new JObject { ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds, ["access_token"] = token }
            });
            return;
        }

        if (path.StartsWith("/stub/calls"))
        {
            if (method == "POST")
            {
                var call = JObject.Parse(ReadBody(req));
                Json(resp, 201, new JObject { ["Id"] = PlaceCall((string?)call["Caller"] ?? "", (string?)call["Callee"] ?? "", (string?)call["Status"] ?? "Ringing") });
            }
            else if (method == "DELETE" && int.TryParse(path.Substring(path.LastIndexOf('/') + 1), out var id))
            {
                EndCall(id);
                Reply(resp, 204);
            }
            else
                Reply(resp, 405);
            return;
        }

        if (!path.StartsWith("/xapi/"))
        {
            Reply(resp, 404);
            return;
        }

        var auth = req.Headers["Authorization"] ?? "";
        lock (_tokens)
        {
            if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth.Substring(7), out var expiry) || expiry < DateTime.Now)
            {
                Reply(resp, 401);
                return;
            }
        }

        if (path == "/xapi/v1/ActiveCalls" && method == "GET")
        {
            lock (_calls) Json(resp, 200, new JObject { ["value"] = new JArray(_calls) });
            return;
        }

        lock (_contacts)
        {
            // Only the path is matched and the query string is ignored, so OData options such as
            // $filter or $top, which the 3CX API applies, change nothing here.
            var single = Regex.Match(path, @"^/xapi/v1/Contacts\((\d+)\)$");
            if (path == "/xapi/v1/Contacts" && method == "GET")
                Json(resp, 200, new JObject { ["value"] = new JArray(_contacts) });
            else if (path == "/xapi/v1/Contacts" && method == "POST")
            {
                var contact = JObject.Parse(ReadBody(req));
                contact["Id"] = ++_lastContactId;
                _contacts.Add(contact);
                Json(resp, 201, contact);
            }
            else if (single.Success && method == "PATCH")
            {
                var contact = _contacts.FirstOrDefault(c => c["Id"]!.ToString() == single.Groups[1].Value);
                if (contact == null)
                {
                    Reply(resp, 404);
                    return;
                }
                foreach (var field in JObject.Parse(ReadBody(req)).Properties().Where(p => p.Name != "Id"))
                    contact[field.Name] = field.Value;
                Reply(resp, 204);
            }
            else
                Reply(resp, 404);
        }
    }

    private static void Json(HttpListenerResponse resp, int status, JObject body) =>
        Reply(resp, status, body.ToString(Newtonsoft.Json.Formatting.None), "application/json");
}
