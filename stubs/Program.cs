// Stand-ins for tries and tests, not part of the program: a small EGroupware CardDAV address book
// and a small 3CX phone system (login, contacts, active calls), both on 127.0.0.1.
namespace Egw3cxStubs;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Uso: Egw3cxStubs.exe <utente> <password> [porta EGW, 8080] [porta 3CX, 5001]");
            Environment.Exit(2);
        }

        var egwPort = args.Length > 2 ? int.Parse(args[2]) : 8080;
        var threeCxPort = args.Length > 3 ? int.Parse(args[3]) : 5001;
        using var egw = new EgwStub(args[0], args[1], egwPort);
        using var threeCx = new ThreeCxStub(args[0], args[1], threeCxPort);
        Console.WriteLine($"EGroupware: http://127.0.0.1:{egwPort}/egroupware  3CX: http://127.0.0.1:{threeCxPort}");
        Thread.Sleep(Timeout.Infinite);
    }
}
