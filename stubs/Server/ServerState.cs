// Stand-in for the data server's store: the users, accounts, sites, loggers, lookup tables and places
// the server holds, loaded from the seed file beside it and kept in memory. Everything the server
// receives (installs, photos, reports, recordings, surveys) is stored here too.
using System.Globalization;
using System.Text.Json;

namespace Server
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int AccountId { get; set; }
        public List<KeyValuePair<string, string>> Settings { get; } = new List<KeyValuePair<string, string>>();
    }

    public class Account
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? Parent { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public int MinimumPhoto { get; set; }
    }

    public class Logger
    {
        public int Id { get; set; }
        public string Sms { get; set; }
        public string Serial { get; set; }
        public string Type { get; set; }
        public int Owner { get; set; }
        public string LastCallIn { get; set; }
    }

    public class Site
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int Owner { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Notes { get; set; }
        public Logger Logger { get; set; }
        public int? LoggerId { get; set; }
        public string PipeMaterial { get; set; }
        public string PipeDiameter { get; set; }
        public string ChamberType { get; set; }
    }

    public class Place
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Number { get; set; }
        public string Route { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string Country { get; set; }
        public string Postal { get; set; }
    }

    /// <summary>Something the server was sent and keeps: a report, a photo, a log, a recording.</summary>
    public record Received(string Kind, string Key, string Name, byte[] Content, DateTime Time);

    public class Survey
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DeviceSerial { get; set; }
        public string Notes { get; set; }
        public List<(DateTime Time, double Value)> Measurements { get; } = new List<(DateTime, double)>();
    }

    public class ServerState
    {
        public const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public string Version { get; set; }
        public long ReleaseDate { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<Site> Sites { get; set; } = new List<Site>();
        public List<Logger> Loggers { get; set; } = new List<Logger>();
        public Dictionary<string, List<Dictionary<string, string>>> Tables { get; set; } = new Dictionary<string, List<Dictionary<string, string>>>();
        public List<Place> Places { get; set; } = new List<Place>();

        public List<Received> Received { get; } = new List<Received>();
        public List<Survey> Surveys { get; } = new List<Survey>();
        public Dictionary<string, (int UserId, DateTime Expiry)> Tokens { get; } = new Dictionary<string, (int, DateTime)>();

        /// <summary>
        /// Reads the seed file. The loggers of the seeded sites join the list of loggers, and each site
        /// then refers to its logger by id. generatedSites adds that many numbered sites, each with a
        /// logger, to the first account, spread around its first sub-account's centre.
        /// </summary>
        public static ServerState Load(string path, int generatedSites)
        {
            var state = JsonSerializer.Deserialize<ServerState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            foreach (var site in state.Sites.Where(s => s.Logger != null))
            {
                state.Loggers.Add(site.Logger);
                site.LoggerId = site.Logger.Id;
                site.Logger = null;
            }

            var owner = state.Accounts[0];
            var centre = state.Accounts.First(a => a.Parent == owner.Id && a.Latitude != null);
            for (var i = 1; i <= generatedSites; i++)
            {
                var logger = new Logger { Id = state.NextLoggerId(), Sms = "44780" + i.ToString("D7"), Serial = (0x700000 + i).ToString(), Type = "Leak", Owner = owner.Id, LastCallIn = "" };
                state.Loggers.Add(logger);
                state.Sites.Add(new Site
                {
                    Id = state.NextSiteId(), Name = "GEN-" + i.ToString("D5"), Address = i + " Generated Street", Owner = centre.Id,
                    Latitude = centre.Latitude.Value + (i % 100) * 0.0005, Longitude = centre.Longitude.Value + (i / 100) * 0.0005,
                    Notes = "", LoggerId = logger.Id
                });
            }
            return state;
        }

        public int NextSiteId() => Sites.Count == 0 ? 1 : Sites.Max(s => s.Id) + 1;

        public int NextLoggerId() => Loggers.Count == 0 ? 1 : Loggers.Max(l => l.Id) + 1;

        public User CheckUser(string username, string password) =>
            Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && u.Password == password);

        public Account FindAccount(string name) => Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The account's own id and the ids of every account below it.</summary>
        public HashSet<int> AccountTree(int accountId)
        {
            var tree = new HashSet<int> { accountId };
            for (var added = true; added;)
            {
                added = false;
                foreach (var account in Accounts.Where(a => a.Parent.HasValue && tree.Contains(a.Parent.Value)))
                {
                    added |= tree.Add(account.Id);
                }
            }
            return tree;
        }

        /// <summary>The account at the top of the account's tree (a DMA's company account).</summary>
        public int TopAccount(int accountId) =>
            Accounts.FirstOrDefault(a => a.Id == accountId)?.Parent is int parent ? TopAccount(parent) : accountId;

        public Logger FindLogger(int id, string sms) =>
            Loggers.FirstOrDefault(l => id > 0 ? l.Id == id : !string.IsNullOrEmpty(sms) && l.Sms == sms);

        public Site SiteOf(Logger logger) => Sites.FirstOrDefault(s => s.LoggerId == logger.Id);

        public Logger LoggerOf(Site site) => Loggers.FirstOrDefault(l => l.Id == site.LoggerId);

        /// <summary>Puts the logger on the site: it leaves the site it was on, and the site's own logger leaves it.</summary>
        public void Deploy(Logger logger, Site site)
        {
            var previous = SiteOf(logger);
            if (previous != null)
            {
                previous.LoggerId = null;
            }
            site.LoggerId = logger.Id;
        }

        public string IssueToken(User user, out DateTime expiry)
        {
            var token = Guid.NewGuid().ToString("N");
            expiry = DateTime.UtcNow.AddHours(1);
            Tokens[token] = (user.Id, expiry);
            return token;
        }

        public User UserOfToken(string token) =>
            token != null && Tokens.TryGetValue(token, out var entry) && entry.Expiry > DateTime.UtcNow ? Users.FirstOrDefault(u => u.Id == entry.UserId) : null;

        public void Store(string kind, string key, string name, byte[] content)
        {
            Received.Add(new Received(kind, key, name, content, DateTime.UtcNow));
            Console.WriteLine($"Stored {kind} '{name}' for {key} ({content?.Length ?? 0} bytes)");
        }

        /// <summary>Great-circle distance in metres.</summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000;
            double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * R * Math.Asin(Math.Sqrt(a));
        }

        public static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
