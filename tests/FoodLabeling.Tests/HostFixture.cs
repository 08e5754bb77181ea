/*
 * Runs the web app in process against its own SQLite file and offers tests two ways in: Api wraps
 * an HttpClient, optionally carrying a bearer token, and turns answers into JSON or refusal
 * messages, while Sql reads and writes the same database file directly. Every test class in the
 * "host" collection gets the one fixture instance, so they all share the server and the database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace FoodLabeling.Tests;

/// <summary>The real host in process, on a fresh SQLite file, shared by every test class.</summary>
public sealed class HostFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// One file per fixture instance; the GUID in "N" format keeps the paths of separate runs
    /// apart.
    /// </summary>
    public string DbPath { get; } = Path.Combine(Path.GetTempPath(), $"foodlabeling-test-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Replaces the app's Default connection string while the host is built, so the server and Sql
    /// open the same file.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={DbPath}");

    public Api Api(string? token = null)
    {
        // Each call yields a new client; the first call also starts the server.
        var client = CreateClient();
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return new Api(client);
    }

    /// <summary>Runs SQL on the test database, as the printer side would write it; returns the rows it reads, columns joined by '|'.</summary>
    public List<string> Sql(string sql, params (string Name, object? Value)[] args)
    {
        using var connection = new SqliteConnection($"Data Source={DbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // Null values are bound as DBNull.Value so they reach SQLite as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        // Statements that return no rows, such as an UPDATE, give an empty list.
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            // A row (1, NULL, 'a') becomes "1|<null>|a".
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "<null>" : reader.GetValue(i).ToString())));
        }

        return rows;
    }
}

/// <summary>
/// Test classes marked [Collection("host")] share one HostFixture, and xUnit runs them one after
/// another.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>Calls the endpoints as the portal and the app do.</summary>
public sealed class Api(HttpClient client)
{
    public HttpClient Client => client;

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url);
        // Multipart forms and other prepared content pass through as they are; any other non-null
        // body is sent as JSON, and null sends no body.
        if (body is HttpContent content)
        {
            request.Content = content;
        }
        else if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }

        return await client.SendAsync(request);
    }

    public async Task<JsonElement> CallAsync(HttpMethod method, string url, object? body = null)
    {
        var response = await SendAsync(method, url, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty body yields a default JsonElement; Clone detaches the element from the parsed
        // document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public Task<JsonElement> GetAsync(string url) => CallAsync(HttpMethod.Get, url);
    public Task<JsonElement> PostAsync(string url, object? body = null) => CallAsync(HttpMethod.Post, url, body);
    public Task<JsonElement> PutAsync(string url, object? body = null) => CallAsync(HttpMethod.Put, url, body);
    public Task<JsonElement> DeleteAsync(string url) => CallAsync(HttpMethod.Delete, url);

    /// <summary>The message of a refused call (ABP's 403 error answer).</summary>
    public async Task<string> ErrorAsync(HttpMethod method, string url, object? body = null)
    {
        var response = await SendAsync(method, url, body);
        var text = await response.Content.ReadAsStringAsync();
        // Only 403 passes here, so a 401 or a success fails the assertion; the anonymous upload
        // check uses SendAsync for that reason.
        Assert.True(response.StatusCode == HttpStatusCode.Forbidden, $"{method} {url}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement.GetProperty("error").GetProperty("message").GetString()!;
    }
}
