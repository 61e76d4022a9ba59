// EGroupware stand-in for tries and tests, not part of the program: serves one user's CardDAV
// address book at /egroupware/groupdav.php/{user}/addressbook/, cards kept in memory as sent.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Egw3cxStubs;

public class EgwStub : StubServer
{
    private static readonly XNamespace Dav = "DAV:";
    private static readonly XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";

    private readonly string _authorization;
    private readonly string _addressBookPath;
    private readonly Dictionary<string, (string Card, int Version)> _cards = new();

    public EgwStub(string user, string password, int port) : base(port)
    {
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        _addressBookPath = $"/egroupware/groupdav.php/{user}/addressbook/";
    }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        if (req.Headers["Authorization"] != _authorization)
        {
            resp.AddHeader("WWW-Authenticate", "Basic realm=\"EGroupware\"");
            Reply(resp, 401);
            return;
        }

        var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        if (path.TrimEnd('/') + "/" == _addressBookPath)
        {
            // Answers PROPFIND with resourcetype alone and REPORT with every card, ignoring Depth
            // and the properties and filter in the body. A WebDAV server returns each requested
            // property, such as displayname.
            if (req.HttpMethod == "PROPFIND")
                Reply(resp, 207, MultiStatus(new XElement(Dav + "response",
                    new XElement(Dav + "href", _addressBookPath),
                    PropStat(new XElement(Dav + "resourcetype", new XElement(Dav + "collection"), new XElement(CardDav + "addressbook"))))), "application/xml");
            else if (req.HttpMethod == "REPORT")
                lock (_cards)
                    Reply(resp, 207, MultiStatus(_cards.Select(c => new XElement(Dav + "response",
                        new XElement(Dav + "href", _addressBookPath + c.Key),
                        PropStat(new XElement(Dav + "getetag", ETag(c.Value.Version)), new XElement(CardDav + "address-data", c.Value.Card))))), "application/xml");
            else
                Reply(resp, 405);
            return;
        }

        var name = path.StartsWith(_addressBookPath) ? path.Substring(_addressBookPath.Length) : "";
        if (!name.EndsWith(".vcf") || name.Contains('/'))
        {
            Reply(resp, 404);
            return;
        }

        // DELETE of a card gets 405 here, unlike a CardDAV server, and If-Match is not checked.
        lock (_cards)
        {
            var exists = _cards.TryGetValue(name, out var stored);
            if (req.HttpMethod == "GET")
                Reply(resp, exists ? 200 : 404, exists ? stored.Card : "", "text/vcard");
            else if (req.HttpMethod == "PUT" && exists && req.Headers["If-None-Match"] == "*")
                Reply(resp, 412);
            else if (req.HttpMethod == "PUT")
            {
                _cards[name] = (ReadBody(req), stored.Version + 1);
                resp.AddHeader("ETag", ETag(stored.Version + 1));
                Reply(resp, exists ? 204 : 201);
            }
            else
                Reply(resp, 405);
        }
    }

    private static string ETag(int version) => $"\"{version}\"";

    private static XElement PropStat(params XElement[] props) =>
        new(Dav + "propstat", new XElement(Dav + "prop", props), new XElement(Dav + "status", "HTTP/1.1 200 OK"));

    private static string MultiStatus(params object[] responses) =>
        new XDocument(new XElement(Dav + "multistatus",
            new XAttribute(XNamespace.Xmlns + "D", Dav), new XAttribute(XNamespace.Xmlns + "C", CardDav), responses)).ToString();
}
