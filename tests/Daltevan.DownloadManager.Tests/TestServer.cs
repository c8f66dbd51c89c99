using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Daltevan.DownloadManager.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port that serves the files written into a temp folder,
    /// honouring Range; /status/{code} answers with that status code.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly WebApplication app;
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public TestServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            app = builder.Build();
            app.MapGet("/status/{code:int}", (int code) => Results.StatusCode(code));
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
            app.StartAsync().GetAwaiter().GetResult();
        }

        public Uri Url(string name)
        {
            return new Uri(app.Urls.First() + "/" + name);
        }

        /// <summary>
        /// Writes a file of random bytes and returns them.
        /// </summary>
        public byte[] WriteFile(string name, int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return bytes;
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            Directory.Delete(folder, true);
        }
    }
}
