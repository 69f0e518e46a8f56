// Stand-in for the remote data-list service that B3CRUDService calls: a small HTTP server on 127.0.0.1, rows held in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.DataListService;

/// <summary>
/// Serves, under the base URL its caller gives (for example "http://127.0.0.1:5071/datalists"):
/// POST catalogs/{catalog}/dataLists/{list}/withFriendlyID/{id} with a JSON object inserts or
/// replaces that row; GET catalogs/{catalog}/dataLists/{list}/find/{field}/{value} returns the JSON
/// array of rows whose field's text equals the value ("true" and "True" alike). A request without a
/// bearer token gets 401, any other path 404.
/// </summary>
public sealed class DataListServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _basePath;
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JObject>> _dataLists = new();

    public DataListServer(string baseURL)
    {
        var prefix = baseURL.TrimEnd('/') + "/";
        _listener.Prefixes.Add(prefix);
        _basePath = new Uri(prefix).AbsolutePath;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var segments = request.Url!.AbsolutePath.Substring(_basePath.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
        try
        {
            if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
            {
                await Write(response, HttpStatusCode.Unauthorized, "A bearer token is required.");
            }
            else if (request.HttpMethod == "POST" && segments is ["catalogs", var catalog, "dataLists", var list, "withFriendlyID", var friendlyID])
            {
                using var reader = new JsonTextReader(new StreamReader(request.InputStream, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None };
                _dataLists.GetOrAdd($"{catalog}/{list}", _ => new())[friendlyID] = JObject.Load(reader);
                await Write(response, HttpStatusCode.OK, "true");
            }
            else if (request.HttpMethod == "GET" && segments is ["catalogs", var findCatalog, "dataLists", var findList, "find", var field, var value])
            {
                var rows = _dataLists.TryGetValue($"{findCatalog}/{findList}", out var found) ? found.Values.Where(row => Matches(row.GetValue(field), value)) : [];
                await Write(response, HttpStatusCode.OK, new JArray(rows).ToString(Formatting.None));
            }
            else
            {
                await Write(response, HttpStatusCode.NotFound, $"No route for {request.HttpMethod} {request.Url.AbsolutePath}");
            }
        }
        catch (JsonException ex)
        {
            await Write(response, HttpStatusCode.BadRequest, ex.Message);
        }
    }

    private static bool Matches(JToken? token, string value)
    {
        if (token is not JValue { Value: not null } jValue)
            return false;

        var text = Convert.ToString(jValue.Value, System.Globalization.CultureInfo.InvariantCulture);
        return bool.TryParse(text, out var flag) && bool.TryParse(value, out var wanted) ? flag == wanted : text == value;
    }

    private static async Task Write(HttpListenerResponse response, HttpStatusCode statusCode, string body)
    {
        response.StatusCode = (int)statusCode;
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body);
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}
