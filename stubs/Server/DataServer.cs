// Stand-in for the data server: an ASP.NET Core minimal API on loopback serving the XML API, the JSON
// API and reverse geocoding from state held in memory (ServerState), seeded from seed.json beside it.
using Microsoft.Extensions.Configuration;

namespace Server
{
    public static class DataServer
    {
        /// <summary>
        /// Options: --urls (where to listen), --version (overrides the seed's version), --jsonapi false
        /// (no /deployment/api), --data (another seed file), --sites N (N more generated sites).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var options = new ConfigurationBuilder().AddCommandLine(args).Build();
            var state = ServerState.Load(options["data"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), int.Parse(options["sites"] ?? "0"));
            state.Version = options["version"] ?? state.Version;

            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton(state);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            XmlApi.Map(app, state);
            JsonApi.Map(app, state, !string.Equals(options["jsonapi"], "false", StringComparison.OrdinalIgnoreCase));
            return app;
        }
    }
}
