// Stand-in for the web services that PridaRen calls (written for this project's runs and tests):
// dotnet run --project stubs/WebServices -- --urls http://127.0.0.1:5080 [--companies register.json]
//     [--downloads folder] [--clients id:secret,id2:secret2]
// Tests start the same server in-process: await StandIn.StartAsync("--companies", file, ...) (port 0 -> a free port).
using WebServices;

await StandIn.Build(args).RunAsync();

namespace WebServices
{
    public static class StandIn
    {
        /// <summary>Builds the server: every service is mapped here, one static class each.</summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            WebApplication app = builder.Build();
            Companies register = Companies.Load(app.Configuration["companies"]);
            Vies.Map(app, register);
            Sirene.Map(app, register);
            Chat.Map(app);
            ApiMode.Map(app);
            Downloads.Map(app, app.Configuration["downloads"]);
            Rest.Map(app, app.Configuration["clients"]);
            Platform.Map(app, register, app.Configuration["clients"]);
            return app;
        }

        /// <summary>Starts in-process on 127.0.0.1 (a free port unless --urls is given); the bound address is app.Urls.First().</summary>
        public static async Task<WebApplication> StartAsync(params string[] args)
        {
            WebApplication app = Build(args.Contains("--urls") ? args : [.. args, "--urls", "http://127.0.0.1:0"]);
            await app.StartAsync();
            return app;
        }
    }
}
