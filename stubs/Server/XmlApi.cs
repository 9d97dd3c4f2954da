// Stand-in for the data server's XML API (the *.ashx calls under the server URL) and for the reverse
// geocoders the app names. Formats are those the app's parsers read: PageLogIn, ClassSharedCode, PageMap
// and Services/Http/*AllSitesDownloadManager; install, photo and version follow the protocol the app's
// Network and UploadManager use.
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public static class XmlApi
    {
        /// <summary>The request's fields: the form body's first, then the query string's.</summary>
        private sealed class Fields
        {
            private readonly IFormCollection form;
            private readonly IQueryCollection query;

            public Fields(IFormCollection form, IQueryCollection query)
            {
                this.form = form;
                this.query = query;
            }

            public string this[string key] => form != null && form.ContainsKey(key) ? form[key].ToString() : query.ContainsKey(key) ? query[key].ToString() : null;

            public bool Flag(string key) => string.Equals(this[key], "true", StringComparison.OrdinalIgnoreCase);

            public int Int(string key) => int.TryParse(this[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;

            public IFormFile File => form?.Files["file"] ?? form?.Files.FirstOrDefault();

            public string[] All(string key) => form != null && form.ContainsKey(key) ? form[key].ToArray() : Array.Empty<string>();
        }

        public static void Map(WebApplication app, ServerState state)
        {
            Handle(app, "/version.ashx", state, (s, f) => Xml(new XElement("ServerInfo",
                new XElement("Version", s.Version), new XElement("ReleaseDate", s.ReleaseDate))));
            // userapi.ashx came with 2.15; an older server logs in through loggerupdateapi.ashx only.
            Handle(app, "/userapi.ashx", state, (s, f) => float.Parse(s.Version, CultureInfo.InvariantCulture) < 2.15f ? Results.NotFound() : Login(s, f));
            Handle(app, "/loggerupdateapi.ashx", state, LoggerUpdate);
            Handle(app, "/loggerapi.ashx", state, LoggerApi);
            Handle(app, "/GetTable.ashx", state, GetTable);
            Handle(app, "/SendEmail.ashx", state, (s, f) => StoreReport(s, f, "email"));
            Handle(app, "/InstallReport.ashx", state, (s, f) => StoreReport(s, f, "log"));

            // Only latlng is read here, so the API key and any other query parameters are ignored,
            // whereas Google's Geocoding API answers REQUEST_DENIED to a request without a valid
            // key.
            app.MapGet("/maps/api/geocode/xml", (HttpRequest request) => GoogleGeocode(state, request.Query["latlng"]));
            app.MapGet("/{latlon}", (string latlon, HttpRequest request) =>
                request.Query["geoit"] == "xml" ? GeodataGeocode(state, latlon) : Results.NotFound());
        }

        private static void Handle(WebApplication app, string path, ServerState state, Func<ServerState, Fields, IResult> handler)
        {
            app.MapMethods(path, new[] { "GET", "POST" }, async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                lock (state)
                {
                    return handler(state, new Fields(form, request.Query));
                }
            });
        }

        private static IResult Xml(XElement element) => Results.Content(element.ToString(), "text/xml; charset=utf-8");

        private static IResult ErrorMessage(string message) => Xml(new XElement("errorMessage", new XElement("id", message)));

        private static IResult Response(ServerState s, bool success, string message, string errorCode = null) =>
            Xml(new XElement("Response",
                new XElement("result", success ? "success" : "failure"),
                new XElement("APIVersion", s.Version),
                new XElement("message", message),
                success ? null : new XElement("errorCode", errorCode)));

        private static User CheckUser(ServerState s, Fields f) => s.CheckUser(f["username"], f["password"]);

        private const string BAD_LOGIN = "Invalid username or password";

        /// <summary>userapi.ashx, and loggerupdateapi.ashx on 2.14 servers: the user's account and id.</summary>
        private static IResult Login(ServerState s, Fields f)
        {
            var user = CheckUser(s, f);
            if (user == null)
            {
                return ErrorMessage(BAD_LOGIN);
            }
            var names = f.All("settingname");
            var values = f.All("settingvalue");
            for (var i = 0; i < Math.Min(names.Length, values.Length); i++)
            {
                user.Settings.Add(new KeyValuePair<string, string>(names[i], values[i]));
            }
            var account = s.Accounts.First(a => a.Id == user.AccountId);
            return Xml(new XElement("response",
                new XElement("AccountInfo", new XElement("AccountID", account.Id), new XElement("AccountName", account.Name)),
                new XElement("UserInfo", new XElement("UserID", user.Id), new XElement("UserName", user.Username))));
        }

        private static IResult LoggerUpdate(ServerState s, Fields f)
        {
            switch (f["action"])
            {
                case "install":
                    return Install(s, f);
                case "photo":
                    return Photo(s, f);
            }
            return f["number"] != null ? AccessCheck(s, f) : Login(s, f);
        }

        /// <summary>Finds the logger the request names, when the user's account owns it; otherwise says why not.</summary>
        private static IResult CheckLogger(ServerState s, Fields f, out User user, out Logger logger)
        {
            logger = null;
            user = CheckUser(s, f);
            if (user == null)
            {
                return Response(s, false, BAD_LOGIN, "InvalidUnPw");
            }
            logger = s.FindLogger(0, f["number"]);
            if (logger == null)
            {
                return Response(s, false, $"Logger {f["number"]} not found", "UnknownLogger");
            }
            if (!s.AccountTree(user.AccountId).Contains(logger.Owner))
            {
                return Response(s, false, $"Logger {logger.Sms} is not accessible to {user.Username}", "PermissionDenied");
            }
            return null;
        }

        private static IResult AccessCheck(ServerState s, Fields f) =>
            CheckLogger(s, f, out _, out var logger) ?? Response(s, true, $"Logger {logger.Sms} is accessible");

        /// <summary>
        /// NewInstall and LiftAndShift put the logger on the site named by database id (or by name);
        /// NewSite first creates that site in the DMA or install account. The site then takes the
        /// install's address, position, notes and pipe details.
        /// </summary>
        private static IResult Install(ServerState s, Fields f)
        {
            var refused = CheckLogger(s, f, out var user, out var logger);
            if (refused != null)
            {
                return refused;
            }
            var tree = s.AccountTree(user.AccountId);
            Site site;
            switch (f["installType"])
            {
                case "NewSite":
                    site = new Site { Id = s.NextSiteId(), Name = f["siteId"], Owner = new[] { f.Int("dmaId"), f.Int("installAccountId") }.FirstOrDefault(tree.Contains, user.AccountId) };
                    s.Sites.Add(site);
                    break;
                case "NewInstall":
                case "LiftAndShift":
                    site = s.Sites.FirstOrDefault(x => x.Id == f.Int("siteIdDatabase")) ?? s.Sites.FirstOrDefault(x => x.Name == f["siteId"] && tree.Contains(x.Owner));
                    if (site == null || !tree.Contains(site.Owner))
                    {
                        return Response(s, false, $"Site {f["siteId"]} not found", "SiteNotFound");
                    }
                    break;
                default:
                    return Response(s, false, $"Unknown install type {f["installType"]}", "UnknownInstallType");
            }
            site.Address = f["address"] ?? site.Address;
            site.Notes = f["notes"] ?? site.Notes;
            if (double.TryParse(f["latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                double.TryParse(f["longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                site.Latitude = lat;
                site.Longitude = lon;
            }
            site.PipeMaterial = f["pipeMaterial"];
            site.PipeDiameter = f["pipeDiameter"];
            site.ChamberType = f["chamberType"];
            s.Deploy(logger, site);
            s.Store("install", logger.Sms, $"{f["installType"]} on {site.Name} at {f["installTime"]}", null);
            return Response(s, true, $"Logger {logger.Sms} installed on site {site.Name}");
        }

        private static IResult Photo(ServerState s, Fields f)
        {
            var refused = CheckLogger(s, f, out _, out var logger);
            if (refused != null)
            {
                return refused;
            }
            var file = f.File;
            if (file == null)
            {
                return Response(s, false, "No photo received", "UploadFailed");
            }
            s.Store("photo", logger.Sms, f["filename"] ?? file.FileName, Read(file));
            return Response(s, true, $"Photo {f["filename"] ?? file.FileName} stored");
        }

        /// <summary>SendEmail.ashx keeps the message; InstallReport.ashx keeps the uploaded log file.</summary>
        private static IResult StoreReport(ServerState s, Fields f, string kind)
        {
            var user = CheckUser(s, f);
            if (user == null)
            {
                return ErrorMessage(BAD_LOGIN);
            }
            if (kind == "email")
            {
                s.Store(kind, user.Username, $"{f["to"]}: {f["subject"]}", System.Text.Encoding.UTF8.GetBytes(f["message"] ?? ""));
            }
            else if (f.File != null)
            {
                s.Store(kind, user.Username, $"{f["typeOfLog"]} {f.File.FileName}", Read(f.File));
            }
            else
            {
                return ErrorMessage("No file received");
            }
            return Xml(new XElement("response", new XElement("success", kind + " stored")));
        }

        private static IResult GetTable(ServerState s, Fields f)
        {
            if (CheckUser(s, f) == null)
            {
                return ErrorMessage(BAD_LOGIN);
            }
            var name = f["table"] ?? "";
            if (!s.Tables.TryGetValue(name, out var rows))
            {
                return ErrorMessage($"Unknown table {name}");
            }
            return Xml(new XElement(name, rows.Select(row => new XElement(name + "Item", row.Select(c => new XElement(c.Key, c.Value))))));
        }

        /// <summary>
        /// loggerapi.ashx: an install or storage account with its sub-accounts (AccountUserName), or the
        /// sites and loggers the user's account may see, picked by gps + radius, number, serial or none
        /// (the whole download). summaryonly gives the count alone.
        /// </summary>
        private static IResult LoggerApi(ServerState s, Fields f)
        {
            var user = CheckUser(s, f);
            if (user == null)
            {
                return ErrorMessage(BAD_LOGIN);
            }
            var tree = s.AccountTree(user.AccountId);
            if (f["AccountUserName"] != null)
            {
                return AccountSummary(s, f, tree);
            }

            IEnumerable<(Site Site, Logger Logger)> rows;
            var number = f["number"];
            var serial = f["serial"];
            if (f["gps"] != null)
            {
                TryLatLon(f["gps"], out double lat, out double lon);
                rows = SitesOf(s, tree, f.Flag("IncludeSitesWithoutLoggers"))
                    .Where(r => ServerState.Distance(lat, lon, r.Site.Latitude, r.Site.Longitude) < f.Int("radius"));
            }
            else if (number != null || serial != null)
            {
                rows = s.Loggers
                    .Where(l => tree.Contains(l.Owner))
                    .Where(l => serial != null ? l.Serial == serial : f.Flag("SearchPartialSms") ? l.Sms.Contains(number) : l.Sms == number)
                    .Select(l => (s.SiteOf(l), l));
            }
            else
            {
                rows = SitesOf(s, tree, f.Flag("IncludeSitesWithoutLoggers"));
            }
            var list = rows.ToList();
            return Xml(new XElement("response",
                new XElement("accountNumLoggers", list.Count),
                f.Flag("summaryonly") ? null : new XElement("loggers", list.Select(r => LoggerElement(s, r.Site, r.Logger)))));
        }

        private static IEnumerable<(Site Site, Logger Logger)> SitesOf(ServerState s, HashSet<int> tree, bool withEmptySites) =>
            s.Sites.Where(site => tree.Contains(site.Owner))
                .Select(site => (site, s.LoggerOf(site)))
                .Where(r => withEmptySites || r.Item2 != null);

        /// <summary>
        /// One site with its logger, in the element order the large download manager reads (longitude last). The
        /// site's owner is the company account at the top of its DMA's tree, as the logger's owner is.
        /// </summary>
        private static XElement LoggerElement(ServerState s, Site site, Logger logger) => new XElement("logger",
            new XElement("loggerid", logger?.Id.ToString() ?? ""),
            new XElement("mobileNumber", logger?.Sms ?? ""),
            new XElement("dateLastMessageReceived", logger?.LastCallIn ?? ""),
            new XElement("type", logger?.Type ?? ""),
            new XElement("serialNumber", logger?.Serial ?? ""),
            new XElement("loggerOwner", logger?.Owner.ToString() ?? ""),
            new XElement("id", site?.Id ?? 0),
            new XElement("owner", site == null ? 0 : s.TopAccount(site.Owner)),
            new XElement("siteId", site?.Name ?? ""),
            new XElement("siteName", site?.Address ?? ""),
            new XElement("SiteNotes", site?.Notes ?? ""),
            new XElement("latitude", ServerState.Number(site?.Latitude ?? 0)),
            new XElement("longitude", ServerState.Number(site?.Longitude ?? 0)));

        private static IResult AccountSummary(ServerState s, Fields f, HashSet<int> tree)
        {
            var account = s.FindAccount(f["AccountUserName"]);
            if (account == null || !tree.Contains(account.Id))
            {
                return ErrorMessage($"Account not accessible: {f["AccountUserName"]}");
            }
            var accountTree = s.AccountTree(account.Id);
            return Xml(new XElement("response",
                new XElement("accountID", account.Id),
                new XElement("accountName", account.Name),
                new XElement("MinimumPhoto", account.MinimumPhoto),
                new XElement("accountNumLoggers", SitesOf(s, accountTree, false).Count()),
                f.Flag("ShowSubAccounts") ? SubAccounts(s, account.Id, f.Flag("shownestedlevels")) : null));
        }

        private static XElement SubAccounts(ServerState s, int parent, bool nested) =>
            new XElement("SubAccounts", s.Accounts.Where(a => a.Parent == parent).Select(a => new XElement("SubAccount",
                new XElement("SubAccountID", a.Id),
                new XElement("SubAccountName", a.Name),
                new XElement("SubAccountDescription", a.Description),
                new XElement("SubAccountCentreLatitude", a.Latitude.HasValue ? ServerState.Number(a.Latitude.Value) : ""),
                new XElement("SubAccountCentreLongitude", a.Longitude.HasValue ? ServerState.Number(a.Longitude.Value) : ""),
                new XElement("MinimumPhoto", a.MinimumPhoto),
                nested ? SubAccounts(s, a.Id, true) : null)));

        private static Place Nearest(ServerState s, string latlon, out bool valid)
        {
            valid = TryLatLon(latlon, out double lat, out double lon);
            lock (s)
            {
                return valid ? s.Places.OrderBy(p => ServerState.Distance(lat, lon, p.Latitude, p.Longitude)).FirstOrDefault() : null;
            }
        }

        private static bool TryLatLon(string text, out double lat, out double lon)
        {
            var parts = (text ?? "").Split(',');
            lon = 0;
            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
                parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
        }

        private static IResult GoogleGeocode(ServerState s, string latlng)
        {
            var place = Nearest(s, latlng, out bool valid);
            if (place == null)
            {
                return Xml(new XElement("GeocodeResponse", new XElement("status", valid ? "ZERO_RESULTS" : "INVALID_REQUEST")));
            }
            XElement Component(string name, string type) => new XElement("address_component",
                new XElement("long_name", name), new XElement("short_name", name), new XElement("type", type));
            // A single result is built from the nearest seeded place however far away it is, and
            // each address component carries one type; Google's reverse geocoding can return
            // several results and lists more than one type for many components, such as political
            // beside country or locality.
            return Xml(new XElement("GeocodeResponse",
                new XElement("status", "OK"),
                new XElement("result",
                    new XElement("type", "street_address"),
                    new XElement("formatted_address", $"{place.Number} {place.Route}, {place.City} {place.Postal}, {place.Country}"),
                    Component(place.Number, "street_number"),
                    Component(place.Route, "route"),
                    Component(place.City, "locality"),
                    Component(place.Region, "administrative_area_level_1"),
                    Component(place.Country, "country"),
                    Component(place.Postal, "postal_code"),
                    new XElement("geometry", new XElement("location",
                        new XElement("lat", ServerState.Number(place.Latitude)), new XElement("lng", ServerState.Number(place.Longitude)))))));
        }

        private static IResult GeodataGeocode(ServerState s, string latlon)
        {
            var place = Nearest(s, latlon, out _);
            if (place == null)
            {
                return Xml(new XElement("geodata", new XElement("error", new XElement("description", "No address for " + latlon))));
            }
            return Xml(new XElement("geodata",
                new XElement("latt", ServerState.Number(place.Latitude)),
                new XElement("longt", ServerState.Number(place.Longitude)),
                new XElement("stnumber", place.Number),
                new XElement("staddress", place.Route),
                new XElement("city", place.City),
                new XElement("prov", place.Region),
                new XElement("postal", place.Postal),
                new XElement("country", place.Country)));
        }

        internal static byte[] Read(IFormFile file)
        {
            using var memory = new MemoryStream();
            file.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
