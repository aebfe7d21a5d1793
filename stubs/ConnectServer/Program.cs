// A stand-in for the Brimeto Connect API server, which can't be had here: a small in-memory file store that takes
// the client library's uploads and hands the files back, so that the library can be tried as its users run it.
// Start: dotnet run --project stubs/ConnectServer -- --urls http://127.0.0.1:5080 [--token T]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();
string token = app.Configuration["token"];
var files = new Dictionary<string, StoredFile>();

// Refuses a request whose bearer token is not the one given, and prints a line for each request.
app.Use(async (context, next) =>
{
    if (token != null && context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
    else
    {
        await next();
    }
    IHeaderDictionary headers = context.Request.Headers;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}"
        + $" User-Agent: {headers.UserAgent} X-TC-INSTALLATION-ID: {headers["X-TC-INSTALLATION-ID"]}"
        + $" X-BrimetoConnect-Client: {headers["X-BrimetoConnect-Client"]}");
});

app.MapGet("/{**path}", (HttpRequest request) =>
{
    lock (files)
    {
        return files.TryGetValue(request.Path, out StoredFile file) ? Results.Bytes(file.Content, file.ContentType) : Results.NotFound();
    }
});

// Stores each file part under the request's path plus the part's file name.
app.MapPost("/{**path}", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
    }
    var uploads = new List<StoredFile>();
    foreach (IFormFile part in (await request.ReadFormAsync()).Files)
    {
        var content = new MemoryStream();
        await part.CopyToAsync(content);
        uploads.Add(new StoredFile(request.Path.Value.TrimEnd('/') + "/" + part.FileName, part.Name, part.FileName, part.ContentType, content.ToArray(), 0));
    }
    return Store(request, uploads);
});

// Stores the body under the request's path.
app.MapPut("/{**path}", async (HttpRequest request) =>
{
    var content = new MemoryStream();
    await request.Body.CopyToAsync(content);
    return Store(request, new[] { new StoredFile(request.Path, null, null, request.ContentType, content.ToArray(), 0) });
});

app.Run();

// Gives each upload's path a new version, unless If-Match names another version than the stored file's.
IResult Store(HttpRequest request, IReadOnlyCollection<StoredFile> uploads)
{
    string ifMatch = request.Headers.IfMatch;
    lock (files)
    {
        if (ifMatch != null && uploads.Any(upload => !files.TryGetValue(upload.Path, out StoredFile stored) || ifMatch.Trim('"') != stored.Version.ToString()))
        {
            return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
        }
        var stored = uploads
            .Select(upload => files[upload.Path] = upload with { Version = (files.TryGetValue(upload.Path, out StoredFile old) ? old.Version : 0) + 1 })
            .ToList();
        return Results.Json(stored.Select(file => new { file.Path, file.PartName, file.FileName, file.ContentType, Size = file.Content.Length, file.Version }));
    }
}

/// <summary>
/// A stored file and its version.
/// </summary>
internal record StoredFile(string Path, string PartName, string FileName, string ContentType, byte[] Content, int Version);
