// Stand-in for the data server's JSON API: status, token and swap under /deployment/api/, which the app's
// DefaultDataCoreClient calls, and the /api/ routes of the client library (002). Replies are the resource
// classes of 003; a refused request answers an ApplicationError body (errorCode, status), a missing or
// expired bearer token answers 401.
using System.Globalization;
using System.Text.Json;
using LANLAVIO.DataCore.Resources;
using LANLAVIO.DataCore.Resources.Accounts;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Deployment;
using LANLAVIO.DataCore.Resources.DXmic;
using LANLAVIO.DataCore.Resources.Log;
using LANLAVIO.DataCore.Resources.PCorr;
using LANLAVIO.DataCore.Resources.Recording;
using LANLAVIO.DataCore.Resources.Site;
using LANLAVIO.DataCore.Resources.Status;
using Microsoft.AspNetCore.Http;
using PCorrDeployment = LANLAVIO.DataCore.Resources.PCorr.Deployment;
using ResourceAccount = LANLAVIO.DataCore.Resources.Accounts.Account;
using ResourceLogger = LANLAVIO.DataCore.Resources.Devices.Logger;
using ResourceSite = LANLAVIO.DataCore.Resources.Site.Site;

namespace Server
{
    public static class JsonApi
    {
        // Error codes of this server's ApplicationError bodies.
        public const ushort SITE_NOT_FOUND = 201, LOGGER_NOT_FOUND = 202, LOGGER_NOT_ON_SITE = 203,
            SURVEY_NOT_FOUND = 204, BAD_REQUEST = 205, ACCOUNT_EXISTS = 206;

        private static readonly JsonSerializerOptions WEB = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>The library's routes under /api; status, token and swap under /deployment/api when that API is on.</summary>
        public static void Map(WebApplication app, ServerState state, bool deploymentApi)
        {
            var api = app.MapGroup("/api");
            MapStatusAndToken(api, state);

            api.MapGet("/sites", (HttpContext c) => Authorised(c, state, (user, tree) =>
                Results.Ok(state.Sites.Where(site => tree.Contains(site.Owner)).Select(site => new ResourceSite
                {
                    Id = site.Id, SiteId = site.Name, Address = site.Address, LoggerId = site.LoggerId,
                    LatEast = ServerState.Number(site.Latitude), LongNorth = ServerState.Number(site.Longitude),
                    AssociationList = { new Association { AccountId = site.Owner } }
                }).ToList())));
            api.MapPost("/sites", (HttpContext c, SiteCreation body) => Authorised(c, state, (user, tree) => CreateSite(state, user, tree, body)));
            api.MapGet("/devices", (HttpContext c) => Authorised(c, state, (user, tree) =>
                Results.Ok(state.Loggers.Where(l => tree.Contains(l.Owner)).Select(l => new ResourceLogger { Id = l.Id, Sms = l.Sms }).ToList())));
            api.MapGet("/accounts", (HttpContext c) => Authorised(c, state, (user, tree) =>
                Results.Ok(state.Accounts.Where(a => tree.Contains(a.Id)).Select(a => new ResourceAccount { Id = a.Id, Name = a.Name }).ToList())));
            api.MapPost("/accounts", (HttpContext c, AccountCreation body) => Authorised(c, state, (user, tree) => CreateAccount(state, user, tree, body)));
            api.MapPost("/messages", (HttpContext c, List<string> body) => Authorised(c, state, (user, tree) => ReceiveMessages(state, tree, body)));
            api.MapPost("/recordings", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                return Authorised(c, state, (user, tree) => StoreRecording(state, tree, form));
            });
            api.MapPost("/pcorr/lift", (HttpContext c, PCorrDeployment body) => Authorised(c, state, (user, tree) => Lift(state, tree, body)));
            api.MapPost("/pcorr/shift", (HttpContext c, PCorrDeployment body) => Authorised(c, state, (user, tree) => Shift(state, tree, body)));
            api.MapPost("/survey", (HttpContext c, SurveyCreation body) => Authorised(c, state, (user, tree) =>
            {
                var survey = new Survey { Id = state.Surveys.Count + 1, Name = body.Name, DeviceSerial = body.DeviceSerial, Notes = body.Notes };
                state.Surveys.Add(survey);
                return Results.Ok(new SurveyCreationResult { SurveyId = survey.Id });
            }));
            api.MapPost("/survey/{id:int}/measurement", (HttpContext c, int id, List<MeasurementValue> body) => Authorised(c, state, (user, tree) =>
            {
                var survey = state.Surveys.FirstOrDefault(x => x.Id == id);
                if (survey == null)
                {
                    return Error(StatusCodes.Status404NotFound, SURVEY_NOT_FOUND, $"Survey {id} not found");
                }
                survey.Measurements.AddRange(body.Select(m => (m.Time, m.Value)));
                return Results.NoContent();
            }));
            api.MapPost("/survey/{id:int}/recording/{timestamp:long}", async (HttpContext c, int id, long timestamp) =>
            {
                var form = await c.Request.ReadFormAsync();
                return Authorised(c, state, (user, tree) =>
                {
                    var file = form.Files["file"];
                    if (!state.Surveys.Any(x => x.Id == id))
                    {
                        return Error(StatusCodes.Status404NotFound, SURVEY_NOT_FOUND, $"Survey {id} not found");
                    }
                    if (file == null)
                    {
                        return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "No recording received");
                    }
                    state.Store("survey recording", $"survey {id}", $"{timestamp} {file.FileName}", XmlApi.Read(file));
                    return Results.NoContent();
                });
            });
            api.MapPost("/log", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                return Authorised(c, state, (user, tree) =>
                {
                    var file = form.Files["files"];
                    if (file == null)
                    {
                        return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "No log file received");
                    }
                    state.Store("log", user.Username, file.FileName, XmlApi.Read(file));
                    return Results.Ok(new LogUploadResult { Status = "stored" });
                });
            });

            if (deploymentApi)
            {
                var deployment = app.MapGroup("/deployment/api");
                MapStatusAndToken(deployment, state);
                deployment.MapPost("/swap/{siteId:int}", (HttpContext c, int siteId, SwapRequest body) =>
                    Authorised(c, state, (user, tree) => Swap(state, tree, user, siteId, body)));
            }
        }

        /// <summary>
        /// The token reply carries both shapes read from this one path: TokenResponse (GetTokenAsync)
        /// and SecurityToken (LoginAsync).
        /// </summary>
        private static void MapStatusAndToken(RouteGroupBuilder group, ServerState state)
        {
            group.MapGet("/status", () => Results.Ok(new ServerStatus { Version = state.Version }));
            group.MapPost("/token", (LoginRequest login) =>
            {
                lock (state)
                {
                    var user = state.CheckUser(login.Username, login.Password);
                    if (user == null)
                    {
                        return Results.Unauthorized();
                    }
                    var token = state.IssueToken(user, out DateTime expiry);
                    var account = state.Accounts.First(a => a.Id == user.AccountId);
                    return Results.Ok(new
                    {
                        token, expiry, accessToken = token, expirationDate = expiry.ToString("o"),
                        accountId = account.Id, accountName = account.Name
                    });
                }
            });
        }

        private static IResult Authorised(HttpContext context, ServerState state, Func<User, HashSet<int>, IResult> action)
        {
            var header = context.Request.Headers.Authorization.ToString();
            lock (state)
            {
                var user = header.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? state.UserOfToken(header.Substring(7).Trim()) : null;
                return user == null ? Results.Unauthorized() : action(user, state.AccountTree(user.AccountId));
            }
        }

        private static IResult Error(int httpStatus, ushort code, string status) => Results.Json(new ApplicationError(code, status), WEB, statusCode: httpStatus);

        private static IResult CreateSite(ServerState s, User user, HashSet<int> tree, SiteCreation body)
        {
            if (string.IsNullOrWhiteSpace(body.SiteInfo?.SiteId))
            {
                return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "A site needs a site id");
            }
            double.TryParse(body.SiteInfo.LatEast, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat);
            double.TryParse(body.SiteInfo.LongNorth, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon);
            var site = new Site
            {
                Id = s.NextSiteId(), Name = body.SiteInfo.SiteId, Address = body.SiteInfo.Address, Latitude = lat, Longitude = lon, Notes = "",
                Owner = (body.AssociationList ?? new HashSet<Association>()).Select(a => a.AccountId).FirstOrDefault(tree.Contains, user.AccountId)
            };
            s.Sites.Add(site);
            return Results.Ok(new SiteCreationResult { Id = site.Id, SiteId = site.Name });
        }

        private static IResult CreateAccount(ServerState s, User user, HashSet<int> tree, AccountCreation body)
        {
            if (string.IsNullOrWhiteSpace(body.AccountUserName))
            {
                return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "An account needs an account user name");
            }
            if (s.FindAccount(body.AccountUserName) != null)
            {
                return Error(StatusCodes.Status409Conflict, ACCOUNT_EXISTS, $"Account {body.AccountUserName} already exists");
            }
            var account = new Account
            {
                Id = s.Accounts.Max(a => a.Id) + 1, Name = body.AccountUserName, Description = body.AccountName,
                Parent = body.Parent.HasValue && tree.Contains(body.Parent.Value) ? body.Parent : user.AccountId
            };
            s.Accounts.Add(account);
            return Results.Ok(new AccountCreationResult { AccountId = account.Id });
        }

        /// <summary>
        /// Each message is "**DATA**&lt;ref&gt;**gnetD431,&lt;count&gt;,&lt;reading&gt;,..." with readings as
        /// DataMessage writes them; each reading's time becomes its logger's last call-in.
        /// </summary>
        private static IResult ReceiveMessages(ServerState s, HashSet<int> tree, List<string> messages)
        {
            foreach (var message in messages)
            {
                if (!message.StartsWith("**DATA**"))
                {
                    return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "Not a data message");
                }
                foreach (var reading in message.Split(',').Skip(2).Where(r => r.Length == 26 && r.StartsWith("D2")))
                {
                    int Hex(int at) => Convert.ToInt32(reading.Substring(at, 2), 16);
                    var serial = ((Hex(12) << 16) | (Hex(2) << 8) | Hex(4)).ToString(CultureInfo.InvariantCulture);
                    var logger = s.Loggers.FirstOrDefault(l => l.Serial == serial && tree.Contains(l.Owner));
                    if (logger != null && Hex(18) is >= 1 and <= 12 && Hex(20) >= 1 && Hex(20) <= DateTime.DaysInMonth(2000 + Hex(16), Hex(18)) && Hex(22) < 24 && Hex(24) < 60)
                    {
                        logger.LastCallIn = new DateTime(2000 + Hex(16), Hex(18), Hex(20), Hex(22), Hex(24), 0).ToString(ServerState.TIME_FORMAT);
                    }
                }
            }
            return Results.NoContent();
        }

        private static IResult StoreRecording(ServerState s, HashSet<int> tree, IFormCollection form)
        {
            var file = form.Files["files"];
            var meta = form.ContainsKey("shiftViewModel") ? JsonSerializer.Deserialize<RecordingUpload>(form["shiftViewModel"].ToString(), WEB) : null;
            if (file == null || meta?.SiteInfo == null || meta.LoggerInfo == null)
            {
                return Error(StatusCodes.Status400BadRequest, BAD_REQUEST, "A recording needs a file, a site and a logger");
            }
            var refused = FindSiteAndLogger(s, tree, meta.SiteInfo.Id, meta.LoggerInfo.Id, null, out var site, out var logger);
            if (refused != null)
            {
                return refused;
            }
            s.Store("recording", $"site {site.Id} logger {logger.Id}", $"{meta.Timestamp:o} {file.FileName}", XmlApi.Read(file));
            return Results.Ok(new RecordingUploadResult { RecId = s.Received.Count(r => r.Kind == "recording"), Status = "stored" });
        }

        private static IResult FindSiteAndLogger(ServerState s, HashSet<int> tree, int siteId, int loggerId, string sms, out Site site, out Logger logger)
        {
            site = s.Sites.FirstOrDefault(x => x.Id == siteId && tree.Contains(x.Owner));
            logger = s.FindLogger(loggerId, sms);
            if (site == null)
            {
                return Error(StatusCodes.Status404NotFound, SITE_NOT_FOUND, $"Site {siteId} not found");
            }
            if (logger == null || !tree.Contains(logger.Owner))
            {
                return Error(StatusCodes.Status404NotFound, LOGGER_NOT_FOUND, $"Logger {(loggerId > 0 ? loggerId.ToString() : sms)} not found");
            }
            return null;
        }

        /// <summary>pcorr/lift takes the logger off the site it is on.</summary>
        private static IResult Lift(ServerState s, HashSet<int> tree, PCorrDeployment body)
        {
            var refused = FindSiteAndLogger(s, tree, body.SiteInfo?.Id ?? 0, body.LoggerInfo?.Id ?? 0, body.LoggerInfo?.LoggerGsmNumber, out var site, out var logger);
            if (refused != null)
            {
                return refused;
            }
            if (site.LoggerId != logger.Id)
            {
                return Error(StatusCodes.Status400BadRequest, LOGGER_NOT_ON_SITE, $"Logger {logger.Sms} is not on site {site.Name}");
            }
            site.LoggerId = null;
            site.Notes = body.SiteInfo.Notes ?? site.Notes;
            return Results.Ok(new DeploymentResult { StatusCode = DeploymentResult.STATUS_LIFTED, Status = $"Logger {logger.Sms} lifted from site {site.Name}" });
        }

        /// <summary>pcorr/shift puts the logger on the site, from wherever it was.</summary>
        private static IResult Shift(ServerState s, HashSet<int> tree, PCorrDeployment body)
        {
            var refused = FindSiteAndLogger(s, tree, body.SiteInfo?.Id ?? 0, body.LoggerInfo?.Id ?? 0, body.LoggerInfo?.LoggerGsmNumber, out var site, out var logger);
            if (refused != null)
            {
                return refused;
            }
            s.Deploy(logger, site);
            site.Notes = body.SiteInfo.Notes ?? site.Notes;
            return Results.Ok(new DeploymentResult { StatusCode = DeploymentResult.STATUS_COMPLETED, Status = $"Logger {logger.Sms} deployed on site {site.Name}" });
        }

        /// <summary>
        /// The current logger leaves the site: RemoveFromSite takes it off, any other action moves it to a
        /// new dummy site (Moved) in the first dummy-site account the user may use. The new logger
        /// leaves its own site and goes on this one, which then takes the site update (Updated).
        /// </summary>
        private static IResult Swap(ServerState s, HashSet<int> tree, User user, int siteId, SwapRequest body)
        {
            var refused = FindSiteAndLogger(s, tree, siteId, body.CurrentLogger?.Id ?? 0, body.CurrentLogger?.Sms, out var site, out var current);
            if (refused != null)
            {
                return refused;
            }
            if (site.LoggerId != current.Id)
            {
                return Error(StatusCodes.Status400BadRequest, LOGGER_NOT_ON_SITE, $"Logger {current.Sms} is not on site {site.Name}");
            }
            var replacement = s.FindLogger(body.NewLogger?.Id ?? 0, body.NewLogger?.Sms);
            if (replacement == null || !tree.Contains(replacement.Owner))
            {
                return Error(StatusCodes.Status404NotFound, LOGGER_NOT_FOUND, $"Logger {body.NewLogger?.Sms} not found");
            }

            Site dummy = null;
            site.LoggerId = null;
            if (body.CurrentLogger.Action != LoggerAction.RemoveFromSite)
            {
                dummy = new Site
                {
                    Id = s.NextSiteId(), Name = $"DUMMY-{current.Sms}", Address = site.Address, Latitude = site.Latitude, Longitude = site.Longitude,
                    Notes = $"Lifted from {site.Name} at {body.SwapTime.ToString(ServerState.TIME_FORMAT)}",
                    Owner = (body.DummySiteAssociateAccounts ?? Array.Empty<int>()).FirstOrDefault(tree.Contains, user.AccountId)
                };
                s.Sites.Add(dummy);
                s.Deploy(current, dummy);
            }
            s.Deploy(replacement, site);
            if (body.SiteUpdate != null)
            {
                site.Name = body.SiteUpdate.Name ?? site.Name;
                site.Address = body.SiteUpdate.Address ?? site.Address;
                site.Latitude = (double)body.SiteUpdate.Latitude;
                site.Longitude = (double)body.SiteUpdate.Longitude;
                site.Notes = body.SiteUpdate.Notes ?? site.Notes;
            }
            return Results.Ok(new SwapResponse { Moved = dummy == null ? null : Detail(s, dummy), Updated = Detail(s, site) });
        }

        private static SiteDetail Detail(ServerState s, Site site)
        {
            var logger = s.LoggerOf(site);
            DateTime.TryParse(logger?.LastCallIn, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastCallIn);
            return new SiteDetail
            {
                SiteId = site.Id, Name = site.Name, OwnerId = site.Owner, Address = site.Address,
                Latitude = (decimal)site.Latitude, Longitude = (decimal)site.Longitude, Notes = site.Notes,
                LoggerId = logger?.Id ?? 0, Sms = logger?.Sms, LastCallIn = lastCallIn
            };
        }
    }
}
