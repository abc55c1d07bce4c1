// Stand-in for Katana (Owin, Microsoft.Owin, Microsoft.Owin.Hosting), which no registry here serves:
// WebApp.Start listens with System.Net.HttpListener and runs each request, on its own task,
// through the middleware in the order they were added; what none answers gets 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Use is an interface member here, taking a context and next. In Katana, IAppBuilder.Use
        /// takes an object middleware plus arguments, and this delegate form is an extension
        /// method.
        /// </summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        /// <summary>
        /// The request is an HttpListenerRequest here, unlike Katana's IOwinRequest.
        /// </summary>
        HttpListenerRequest Request { get; }
        OwinResponse Response { get; }
    }

    public class OwinResponse
    {
        public int StatusCode { get; set; } = 200;
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The body is buffered in this MemoryStream and sent only after the whole pipeline
        /// finishes, with Content-Length taken from it. Katana's HttpListener host sends writes to
        /// the client as they happen.
        /// </summary>
        public MemoryStream Body { get; } = new MemoryStream();

        public void Write(string contentType, byte[] content)
        {
            Headers["Content-Type"] = new[] { contentType };
            Body.Write(content, 0, content.Length);
        }

        public void WriteJson(string json)
        {
            Write("application/json; charset=UTF-8", Encoding.UTF8.GetBytes(json));
        }
    }

    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        private class Context : IOwinContext
        {
            public HttpListenerRequest Request { get; set; }
            public OwinResponse Response { get; } = new OwinResponse();
        }

        private class AppBuilder : IAppBuilder
        {
            public readonly List<Func<IOwinContext, Func<Task>, Task>> Handlers = new List<Func<IOwinContext, Func<Task>, Task>>();

            public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
            {
                Handlers.Add(handler);
                return this;
            }

            public Task Run(IOwinContext context, int index)
            {
                if (index == Handlers.Count)
                {
                    context.Response.StatusCode = 404;
                    return Task.FromResult(0);
                }
                return Handlers[index](context, () => Run(context, index + 1));
            }
        }

        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });

            var listener = new HttpListener();
            foreach (var url in options.Urls)
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext request;
                    try { request = listener.GetContext(); }
                    catch (Exception) { return; }
                    Task.Factory.StartNew(() => Serve(app, request), TaskCreationOptions.LongRunning);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(AppBuilder app, HttpListenerContext http)
        {
            var context = new Context { Request = http.Request };
            var response = context.Response;
            try
            {
                app.Run(context, 0).Wait();
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Body.SetLength(0);
                Console.Error.WriteLine(ex);
            }
            try
            {
                http.Response.StatusCode = response.StatusCode;
                foreach (var header in response.Headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        http.Response.ContentType = header.Value[0];
                    else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        http.Response.Headers[header.Key] = string.Join(",", header.Value);
                }
                http.Response.ContentLength64 = response.Body.Length;
                response.Body.WriteTo(http.Response.OutputStream);
                http.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
