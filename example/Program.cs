// Uploads each file to <service-uri>files, then fetches it back and tells whether the bytes match.
// Run: dotnet run --project example -- <service-uri> <access-token> <file>...
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Brimeto.Connect.Client.Common.Client;
using Brimeto.Connect.Client.Common.Http;
using Brimeto.Connect.Client.Common.IO;

// A command line without the service URI, the token and at least one file prints the usage and
// exits with 2, apart from the 0 and 1 the run itself returns.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <service-uri> <access-token> <file>...");
    return 2;
}

var config = new RegionsClientConfig { ServiceURI = new Uri(args[0]) };
string accessToken = args[1];
Uri filesUri = new Uri(config.DetermineServiceURI(), "files");
int exitCode = 0;
using (BrimetoConnectHttpClient client = BrimetoConnectHttpClient.Create(config))
{
    // Each file is handled on its own, and a failure on one is caught inside the loop, so the next
    // file still runs.
    foreach (string path in args.Skip(2))
    {
        string name = Path.GetFileName(path);
        try
        {
            byte[] content = File.ReadAllBytes(path);
            var request = new FileUploadRequest
            {
                Stream = new MemoryStream(content),
                Name = name,
                ContentType = "application/octet-stream",
                Progress = progress => Console.WriteLine($"{name}: {progress.ProgressPercentage}% ({progress.BytesTransferred} of {progress.TotalBytes} bytes)")
            };
            using (HttpResponseMessage upload = await client.UploadFileAsync(filesUri, accessToken, request, TimeSpan.FromSeconds(30)))
            {
                // The status and body are printed before EnsureSuccessStatusCode, so a refused
                // upload still shows the server's answer before it throws into the catch below.
                Console.WriteLine($"{name}: {(int)upload.StatusCode} {await upload.Content.ReadAsStringAsync()}");
                upload.EnsureSuccessStatusCode();
            }
            // The fetch address appends the escaped file name to the files URI, so "a b.txt" is
            // fetched from ".../files/a%20b.txt".
            using (HttpResponseMessage download = await client.CreateBinaryRequest(HttpMethod.Get, new Uri(filesUri + "/" + Uri.EscapeDataString(name)), accessToken)
                .SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None))
            {
                download.EnsureSuccessStatusCode();
                bool match = (await download.Content.ReadAsByteArrayAsync()).SequenceEqual(content);
                Console.WriteLine($"{name}: fetched back, the bytes {(match ? "match" : "differ")}");
                // Once any file fails or differs, the exit code stays 1.
                exitCode = match ? exitCode : 1;
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpRequestException || e is OperationCanceledException)
        {
            Console.Error.WriteLine($"{path}: {e.Message}");
            exitCode = 1;
        }
    }
}
return exitCode;
