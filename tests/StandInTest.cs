/*
 * Gives each test two live web apps on loopback ports the OS picks from port 0: the Mintsoft API
 * app and the nopCommerce host, which is told to use the Mintsoft app's licence path. Tests drive
 * the host through Browser, whose cookie container carries state such as the chosen store scope
 * across requests, and act as the warehouse through Warehouse, which sends the API key. Form
 * helpers scrape the configuration page and post it back with changes, while scoped helpers read
 * and update rows through the host's repositories. Parallel test runs are disabled for the
 * assembly.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MintsoftApi;
using Nop.Core;
using Nop.Data;
using Nop.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mintsoft.Tests;

/// <summary>
/// Starts, for each test, the Mintsoft stand-in and the nopCommerce host stand-in with the plugin on free loopback ports,
/// and drives the admin pages as a person does
/// </summary>
public abstract class StandInTest : IAsyncLifetime
{
    protected WebApplication Mintsoft, Host;
    protected HttpClient Browser, Warehouse;

    /// <summary>
    /// Returns the first bound address, which holds the real port chosen for port 0 in --urls; it
    /// is only filled in after StartAsync.
    /// </summary>
    protected static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

    public async Task InitializeAsync()
    {
        // The Mintsoft app starts first because the host's licence server URL is built from its
        // address.
        Mintsoft = MintsoftApiApp.Create(["--urls", "http://127.0.0.1:0"]);
        await Mintsoft.StartAsync();
        Warehouse = new HttpClient { BaseAddress = new Uri(Address(Mintsoft)) };
        Warehouse.DefaultRequestHeaders.Add("ms-apikey", "stand-in-api-key");

        Host = NopHost.Create(["--urls", "http://127.0.0.1:0", $"--Mintsoft:LicenceServerUrl={Address(Mintsoft)}/licence/"]);
        await Host.StartAsync();
        Browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Address(Host)) };
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the Mintsoft app it calls.
        await Host.DisposeAsync();
        await Mintsoft.DisposeAsync();
    }

    /// <summary>
    /// Returns the body whatever the status code, so tests assert on page text rather than on
    /// status.
    /// </summary>
    protected async Task<string> GetAsync(string path) => await (await Browser.GetAsync(path)).Content.ReadAsStringAsync();

    protected async Task<string> PostAsync(string path, params (string Name, string Value)[] fields) =>
        await (await Browser.PostAsync(path, new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Name, field.Value)))))
            .Content.ReadAsStringAsync();

    /// <summary>
    /// Reads the values the configuration form would post
    /// </summary>
    protected static List<(string Name, string Value)> ReadForm(string html)
    {
        // Finds the configuration form by its action attribute, walks back to its opening tag and
        // cuts up to the next closing tag, so the page must contain that form.
        var start = html.LastIndexOf("<form", html.IndexOf("action=\"/Admin/MintsoftSettings/Configure\"", StringComparison.Ordinal), StringComparison.Ordinal);
        var form = html[start..html.IndexOf("</form>", start, StringComparison.Ordinal)];
        var fields = new List<(string, string)>();
        // Matches inputs, whole selects and whole textareas; Singleline lets a select or textarea
        // span several lines.
        foreach (Match element in Regex.Matches(form, @"<input\b[^>]*>|<select\b.*?</select>|<textarea\b.*?</textarea>", RegexOptions.Singleline))
        {
            string Attribute(string name) => Regex.Match(element.Value, $@"\s{name}=""([^""]*)""") is { Success: true } match
                ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
            var name = Attribute("name");
            // Elements without a name are skipped, as are unchecked checkboxes, matching what a
            // browser posts.
            if (name == null || Attribute("type") == "checkbox" && !element.Value.Contains("checked"))
                continue;
            // A select posts its selected option or else its first option, a textarea posts its
            // HTML-decoded text without leading line breaks, and any other input posts its value
            // attribute or an empty string.
            var value = element.Value.StartsWith("<select")
                ? Regex.Match(element.Value, @"<option selected=""selected"" value=""([^""]*)""") is { Success: true } selected
                    ? selected.Groups[1].Value : Regex.Match(element.Value, @"<option value=""([^""]*)""").Groups[1].Value
                : element.Value.StartsWith("<textarea")
                    ? WebUtility.HtmlDecode(Regex.Match(element.Value, @">(.*)</textarea>", RegexOptions.Singleline).Groups[1].Value.TrimStart('\r', '\n'))
                    : Attribute("value") ?? "";
            fields.Add((name, value));
        }

        return fields;
    }

    /// <summary>
    /// Opens the configuration page, changes the given fields and presses the button
    /// </summary>
    protected async Task<string> ConfigureAsync(string button, params (string Name, string Value)[] changes)
    {
        var fields = ReadForm(await GetAsync("/Admin/MintsoftSettings/Configure"));
        foreach (var (name, value) in changes)
        {
            // Every existing field of that name is removed before the new value is added, so a
            // field that appeared more than once ends up posted once with the given value.
            fields.RemoveAll(field => field.Name == name);
            fields.Add((name, value));
        }

        // The button's name is posted as its own value, which is how the page tells save apart
        // from the run and check actions.
        return await PostAsync("/Admin/MintsoftSettings/Configure", [.. fields, (button, button)]);
    }

    /// <summary>
    /// Installs the plugin from the plugin list and connects it to the Mintsoft stand-in
    /// </summary>
    protected async Task<string> SetUpPluginAsync(params (string Name, string Value)[] changes)
    {
        // Install is posted every time; the save then enables the plugin against the Mintsoft app
        // with the API key, no upload start date and courier service 1, and the changes come last
        // so ConfigureAsync lets them replace these values.
        await PostAsync("/Admin/Plugin/Install", ("systemName", "Mintsoft"));

        return await ConfigureAsync("save", [("Enabled", "true"), ("ApiUrl", Address(Mintsoft) + "/api/"), ("ApiKey", "stand-in-api-key"),
            ("UploadOrdersFromDate", ""), ("DefaultCourierService", "1"), .. changes]);
    }

    /// <summary>
    /// Returns each notification's message after the bold heading, HTML-decoded.
    /// </summary>
    protected static IEnumerable<string> Notifications(string html) =>
        Regex.Matches(html, @"<p class=""notification[^""]*""><b>[^<]*</b>\s*(.*?)</p>", RegexOptions.Singleline).Select(match => WebUtility.HtmlDecode(match.Groups[1].Value));

    protected async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // A new scope per call means scoped services such as repositories are disposed once the
        // action finishes.
        using var scope = Host.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    protected Task<List<TEntity>> RowsAsync<TEntity>() where TEntity : BaseEntity =>
        InScopeAsync(services => services.GetRequiredService<IRepository<TEntity>>().Table.ToListAsync());

    /// <summary>
    /// Returns null when the order has no sync row and throws when it has more than one.
    /// </summary>
    protected async Task<MintsoftOrderSync> SyncRowAsync(int orderId) =>
        (await RowsAsync<MintsoftOrderSync>()).SingleOrDefault(row => row.OrderId == orderId);

    /// <summary>
    /// The returned true only satisfies the Task&lt;T&gt; signature of InScopeAsync.
    /// </summary>
    protected async Task UpdateAsync<TEntity>(TEntity entity) where TEntity : BaseEntity =>
        await InScopeAsync(async services => { await services.GetRequiredService<IRepository<TEntity>>().UpdateAsync(entity); return true; });

    /// <summary>
    /// Plays the warehouse: despatches the Mintsoft order
    /// </summary>
    protected async Task DespatchAsync(int mintsoftOrderId, string trackingNumber) =>
        (await Warehouse.PostAsync($"/stand-in/despatch/{mintsoftOrderId}?trackingNumber={trackingNumber}" +
            $"&trackingUrl=https://track.example/{trackingNumber}&courierService=DPD%20Next%20Day", null)).EnsureSuccessStatusCode();
}
