// Stand-in for OWIN self-host (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Cors): WebApp.Start
// runs the startup class's Configuration, then serves the paths that it mapped on HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branch = new Microsoft.Owin.Hosting.AppBuilder(app.Properties);
            // A trailing '/' is trimmed here; Katana's Map throws an ArgumentException for a path
            // that ends with '/'.
            branch.Properties["host.Path"] = app.Properties["host.Path"] + pathMatch.TrimEnd('/');
            configuration(branch);
            return app;
        }

        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            app.Properties["cors"] = options;
            return app;
        }

        public static void RunSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            var routes = (Dictionary<string, Action<HttpListenerContext, string>>)app.Properties["host.Routes"];
            var dispatcher = new HubDispatcher((string)app.Properties["host.Path"]);
            bool cors = app.Properties.ContainsKey("cors");
            routes[(string)app.Properties["host.Path"]] = (context, path) =>
            {
                string origin = context.Request.Headers["Origin"];
                if (cors && origin != null)
                {
                    context.Response.AddHeader("Access-Control-Allow-Origin", origin);
                    context.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        context.Response.AddHeader("Access-Control-Allow-Methods", context.Request.Headers["Access-Control-Request-Method"]);
                        context.Response.AddHeader("Access-Control-Allow-Headers", context.Request.Headers["Access-Control-Request-Headers"] ?? "");
                        context.Response.Close();
                        return;
                    }
                }
                dispatcher.ProcessRequest(context, path);
            };
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}

namespace Microsoft.Owin.Hosting
{
    internal class AppBuilder : global::Owin.IAppBuilder
    {
        public AppBuilder(IDictionary<string, object> properties)
        {
            Properties = new Dictionary<string, object>(properties);
        }

        public IDictionary<string, object> Properties { get; private set; }
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var routes = new Dictionary<string, Action<HttpListenerContext, string>>(StringComparer.OrdinalIgnoreCase);
            var app = new AppBuilder(new Dictionary<string, object> { { "host.Path", "" }, { "host.Routes", routes } });
            object startup = Activator.CreateInstance(typeof(TStartup), true);
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });

            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    new Thread(() => Serve(routes, context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(Dictionary<string, Action<HttpListenerContext, string>> routes, HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                // Only paths below the mapped one, after a '/', match here; Katana's Map also
                // serves a request for the mapped path itself.
                var route = routes.FirstOrDefault(r => path.StartsWith(r.Key + "/", StringComparison.OrdinalIgnoreCase));
                if (route.Value == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                route.Value(context, path.Substring(route.Key.Length));
            }
            catch (Exception e)
            {
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close(System.Text.Encoding.UTF8.GetBytes(e.Message), false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
