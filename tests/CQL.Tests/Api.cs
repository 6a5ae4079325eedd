using System.Net;
using System.Text;
using System.Text.Json;

namespace CQL.Tests;

// Calls the running API (./start.sh) as the mobile client does: GET with a query string.
static class Api
{
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/api/") };

    public static async Task<(HttpStatusCode Status, JsonElement Json)> Send(string action, string jsonBody, params string[] query)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, action + "?" + string.Join("&", query.Chunk(2).Select(p => p[0] + "=" + Uri.EscapeDataString(p[1]))));
        if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        var response = await Http.SendAsync(request);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    public static async Task<JsonElement> Get(string action, params string[] query) => (await Send(action, null, query)).Json;

    // `sample` of the Lists actions: the Base64 of a connection string to the SQL Server stand-in. Its pool holds
    // one connection, so an action that leaves its connection open makes the next call time out.
    public static string Sample(string database) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"Server=127.0.0.1,1433;Database={database};User Id=sa;Password=x;Max Pool Size=1;Connect Timeout=3"));

    public static string[] Column(JsonElement rows, string name) => rows.EnumerateArray().Select(r => r.GetProperty(name).ToString()).ToArray();
}
