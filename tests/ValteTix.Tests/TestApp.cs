using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Tests;

/// <summary>
/// The program as it starts, on a data root of its own in the temp folder.
/// </summary>
public sealed class TestApp : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    public TestApp(string provider = "Json", params (string Key, string Value)[] settings)
    {
        DataRoot = Directory.CreateTempSubdirectory("valtetix-test-").FullName;
        _settings = new() { ["Storage:DataRoot"] = DataRoot, ["Storage:Provider"] = provider };
        foreach (var (key, value) in settings) _settings[key] = value;
    }

    public string DataRoot { get; }

    public EvtetecStore Store => Get<EvtetecStore>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Loads the data, lets the test change it and saves it.</summary>
    public EvtetecData Seed(Action<EvtetecData> change)
    {
        var data = Store.Load();
        change(data);
        Store.Save(data);
        return data;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(_settings));

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A client signed in through /Login as the configured user.</summary>
    public async Task<HttpClient> SignedInClient(string userName = "admin", string password = "admin")
    {
        var client = Client();
        var response = await PostFormAsync(client, "/Login", new() { ["userName"] = userName, ["password"] = password });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public static string Token(string html)
        => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>GETs the form page, then POSTs the fields with the page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        var page = await client.GetStringAsync(formPage ?? url);
        fields["__RequestVerificationToken"] = Token(page);
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }
}
