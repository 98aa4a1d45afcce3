/*
 * Hosts the transport service: it hands the HTTP context accessor and configuration to static
 * helpers, allows synchronous body IO on every request, serves the temp folder, mounts the upload
 * pipelines and exposes download and status endpoints that answer in JSON.
 */
using System.IO;
using MelvoZa.Server.Core;
using MelvoZa.Transport.Downloader;
using MelvoZa.Transport.UploadMiddleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
var app = builder.Build();

// Set before Run so the static helpers used by the downloaders and middleware can read the current
// request and the settings.
Code_Expand.HttpContext.Accessor = app.Services.GetRequiredService<IHttpContextAccessor>();
PageHelper.Configuration = app.Configuration;

// WriterBase writes the response synchronously.
app.Use((context, next) =>
{
    var bodyControl = context.Features.Get<IHttpBodyControlFeature>();
    // Kestrel otherwise throws on synchronous reads and writes of the body.
    if (bodyControl != null) bodyControl.AllowSynchronousIO = true;
    return next(context);
});

// Packaged zips and diff files are published by file name only.
string tempPath = Path.GetFullPath(app.Configuration["TempPath"] ?? "temp");
Directory.CreateDirectory(tempPath);
// ServeUnknownFileTypes lets files whose extension has no known content type be served instead of
// answered 404.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(tempPath), RequestPath = "/temp", ServeUnknownFileTypes = true });

app.Map("/upload", upload => upload.UseUpload());
app.Map("/multiupload", upload => upload.UseMultiTdUpload());
app.Map("/diffupdate", upload => upload.UseDiffUpdate());

app.MapMethods("/download", new[] { "GET", "POST" }, async context =>
{
    string guid = context.Request.Query["guid"];
    int result = string.IsNullOrEmpty(guid)
        ? await DownloadManager.Downloader.Download()
        : await DownloadManager.Downloader.Download(guid, PageHelper.GetQueryStringValue("async", true));
    // JSON goes out only while nothing has been streamed: after a failed download, or for any
    // request with a guid, which streams no file.
    if ((result != 0 || !string.IsNullOrEmpty(guid)) && !context.Response.HasStarted)
    {
        await WriteJson(context, new { result });
    }
});
app.MapGet("/zipstatus", context => WriteJson(context, DownloadManager.Downloader.GetZipStatus(context.Request.Query["taskId"])));
app.MapGet("/diffstatus", context => WriteJson(context, DownloadManager.Downloader.GetDiffDownloadStatus(context.Request.Query["taskId"])));

app.Run();

static System.Threading.Tasks.Task WriteJson(HttpContext context, object value)
{
    context.Response.ContentType = "application/json";
    return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
}
