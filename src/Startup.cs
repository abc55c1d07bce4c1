/*
 * Builds the OWIN pipeline that WebApp.Start<Startup> runs. Middleware runs in the order
 * registered: the Server header is blanked first, then CORS is opened to every origin, then
 * SignalR hubs and Web API controllers under api/{controller} are mapped. In net division mode,
 * files in the ClientUpdate folder next to the executable are served as static files.
 */
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Owin;
using System;
using System.IO;
using System.Reflection;
using System.Web.Http;

namespace InsideBankS.Server
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.Use((context, next) =>
            {
                // The existing Server header is removed first, and an empty value is added in its
                // place.
                context.Response.Headers.Remove("Server");
                context.Response.Headers.Add("Server", new string[] { "" });

                return next();
            });

            // AllowAll accepts cross-origin requests from any origin.
            app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);

            app.MapSignalR();

            var config = new HttpConfiguration();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}");
            app.UseWebApi(config);

            // AppInfo.NetDivisionYn must already be set before this runs, because it decides
            // whether the update file server is added.
            if (AppInfo.NetDivisionYn)// 클라이언트 업데이트 웹서버
            {
                UriBuilder uri = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                var path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                FileServerOptions fileServerOptions = new FileServerOptions();
                fileServerOptions.FileSystem = new PhysicalFileSystem(path + @"\ClientUpdate"); //호출하는 경로 /ClientUpdate에 대한 이 서버의 물리적 실제경로 (c:\~)
                fileServerOptions.RequestPath = new PathString("/ClientUpdate"); //원격에서 요청하는 경로구조 (/ClientUpdate)
                // The provider maps unknown extensions found under ClientUpdate so those files are
                // served rather than skipped.
                fileServerOptions.StaticFileOptions.ContentTypeProvider = new CustomContentTypeProvider(); //파일형식 재정의
                app.UseFileServer(fileServerOptions);
            }
        }
    }
}
