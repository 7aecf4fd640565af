// Stand-in for the movie lookup web service that MovieApiClient calls, for running and testing
// the program where the real service can't be had. It answers GET /movie?key=...&upc=... on
// http://127.0.0.1:PORT/ from movies.json beside it.
// Usage: MovieApi PORT API_KEY
using System.Net;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string apiKey = args[1];
var movies = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "movies.json")))!;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Movie lookup stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    HttpListenerRequest request = context.Request;
    string? upc = request.QueryString["upc"];

    (int status, string body) =
        request.Url!.AbsolutePath.TrimEnd('/') != "/movie" ? (404, "")
        : request.QueryString["key"] != apiKey ? (403, "")
        : string.IsNullOrEmpty(upc) ? (400, "")
        : movies.TryGetValue(upc, out JsonElement movie) ? (200, movie.GetRawText())
        : (404, "");

    byte[] bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
