// Stand-in for Microsoft.Owin.Cors, Microsoft.Owin.StaticFiles, Microsoft.Owin.FileSystems and
// Web API's OWIN host (Microsoft.AspNet.WebApi.Owin): the middleware Startup adds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem
    {
        public PhysicalFileSystem(string root)
        {
            Root = root;
        }

        public string Root { get; }
    }
}

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public class FileExtensionContentTypeProvider
    {
        /// <summary>
        /// Only these eleven extensions are mapped, so any other file is not served. Katana's
        /// provider holds a much larger table.
        /// </summary>
        public IDictionary<string, string> Mappings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" }, { ".htm", "text/html" }, { ".html", "text/html" }, { ".xml", "text/xml" },
            { ".json", "application/json" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".gif", "image/gif" }, { ".zip", "application/zip" },
        };

        public bool TryGetContentType(string subpath, out string contentType)
        {
            return Mappings.TryGetValue(Path.GetExtension(subpath), out contentType);
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class StaticFileOptions
    {
        public FileExtensionContentTypeProvider ContentTypeProvider { get; set; } = new FileExtensionContentTypeProvider();
    }

    public class FileServerOptions
    {
        public PhysicalFileSystem FileSystem { get; set; }
        public PathString RequestPath { get; set; }
        public StaticFileOptions StaticFileOptions { get; } = new StaticFileOptions();
    }
}

namespace Owin
{
    public static class MiddlewareExtensions
    {
        // any origin, with credentials; a preflight is answered at once
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // The options argument is ignored, and every request with an Origin gets the
            // any-origin, with-credentials answer. Katana's UseCors applies the policy that the
            // given CorsOptions supply.
            return app.Use((context, next) =>
            {
                var request = context.Request;
                var origin = request.Headers["Origin"];
                if (origin == null)
                    return next();

                var headers = context.Response.Headers;
                headers["Access-Control-Allow-Origin"] = new[] { origin };
                headers["Access-Control-Allow-Credentials"] = new[] { "true" };
                var method = request.Headers["Access-Control-Request-Method"];
                if (request.HttpMethod != "OPTIONS" || method == null)
                    return next();

                headers["Access-Control-Allow-Methods"] = new[] { method };
                if (request.Headers["Access-Control-Request-Headers"] != null)
                    headers["Access-Control-Allow-Headers"] = new[] { request.Headers["Access-Control-Request-Headers"] };
                return System.Threading.Tasks.Task.FromResult(0);
            });
        }

        // a request that a route matches goes to Web API's HttpServer; others go on
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(config));
            return app.Use(async (context, next) =>
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (config.Routes.GetRouteData(request) == null)
                {
                    await next();
                    return;
                }

                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                request.Content = new ByteArrayContent(body.ToArray());
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }

                var response = await invoker.SendAsync(request, CancellationToken.None);
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content != null ? response.Content.Headers : Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                if (response.Content != null)
                    await response.Content.CopyToAsync(context.Response.Body);
            });
        }

        // GET of a file under the root, with the type the provider gives; others go on
        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options)
        {
            return app.Use((context, next) =>
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                var prefix = options.RequestPath.Value + "/";
                string contentType;
                // Only GET is served, and a path naming a folder gets no default document.
                // Katana's file server also answers HEAD and, by default, serves a folder's
                // default file.
                if (context.Request.HttpMethod == "GET" && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !path.Contains(".."))
                {
                    var file = Path.Combine(options.FileSystem.Root, path.Substring(prefix.Length));
                    if (File.Exists(file) && options.StaticFileOptions.ContentTypeProvider.TryGetContentType(file, out contentType))
                    {
                        context.Response.Write(contentType, File.ReadAllBytes(file));
                        return System.Threading.Tasks.Task.FromResult(0);
                    }
                }
                return next();
            });
        }
    }
}
