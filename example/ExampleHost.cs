/*
 * Wires the library into a runnable host. Settings.Load deserializes appsettings.json, and Build
 * registers the MediatR handlers, an EF Core context over MariaDB, Redis-backed locking,
 * verification options, a config hub client fed from the settings' JSON, and one
 * ScenariosApiHandler that both serves the named scenarios HttpClient and stays resolvable so its
 * received events can be read. Build creates the schema before returning. Send then runs each
 * request in a fresh scope, so scoped services such as the DbContext last one request while
 * singletons such as CustomerStore persist.
 */
using Core.Locking;
using Core.RedisStorage;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerManagement;
using PublisherBackend.Scenarios.Events;
using StackExchange.Redis;

namespace PublisherBackend.CustomerCommunications.Example;

/// <summary>Everything the example host reads, from appsettings.json.</summary>
public class Settings
{
    public string MariaDb { get; set; } = null!;
    public string Redis { get; set; } = null!;
    public VerificationOptions Verification { get; set; } = null!;
    public CommunicationChannelsVerificationConfig VerificationDefaults { get; set; } = null!;
    public JObject ConfigHub { get; set; } = null!;
    /// <summary>
    /// Keyed by customer id, since ScenariosApiHandler looks up an operation's CustomerId here. A
    /// customer without an entry gets an error answer with isVerified null.
    /// </summary>
    public Dictionary<string, List<ExternalChannel>> ExternalChannels { get; set; } = new();
    public ExampleCustomer Example { get; set; } = null!;

    /// <summary>
    /// Reads from AppContext.BaseDirectory, not the working directory. A section absent from the
    /// file leaves its property null, except ExternalChannels, which keeps its empty dictionary.
    /// </summary>
    public static Settings Load() => JsonConvert.DeserializeObject<Settings>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
}

public class ExampleCustomer
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public string Email { get; set; } = null!;
    public DefPhone Phone { get; set; } = null!;
}

public static class ExampleHost
{
    private static readonly ServerVersion MariaDbVersion = new MariaDbServerVersion(new Version(10, 11));

    /// <summary>
    /// Joins the library and the stand-ins as a host of the library does, and ensures the schema.
    /// </summary>
    public static ServiceProvider Build(Settings settings)
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning));
        services.AddMediatR(typeof(AssemblyMarker).Assembly, typeof(CustomerStore).Assembly);
        services.AddDbContext<CustomerCommunicationDbContext>(options => options.UseMySql(settings.MariaDb, MariaDbVersion));
        // The factory runs on first resolution, so a wrong Redis address surfaces at the first
        // request that needs Redis, not in Build.
        services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(settings.Redis));
        services.AddSingleton<IRedisDatabaseProvider, RedisDatabaseProvider>();
        services.AddSingleton<ILockManager, RedisLockManager>();
        services.AddScoped<ICommunicationVerificationHelper, CommunicationVerificationHelper>();
        services.AddSingleton(Options.Create(settings.Verification));
        services.AddSingleton(Options.Create(settings.VerificationDefaults));
        services.AddSingleton<IConfigHubClient>(new JsonConfigHubClient(settings.ConfigHub));

        var scenarios = new ScenariosApiHandler(settings.ExternalChannels);
        // The lambda below returns this same instance, so every client made under
        // ScenariosHttpClient.Name feeds one Events queue that Program reads back.
        services.AddSingleton(scenarios);
        services.AddHttpClient(ScenariosHttpClient.Name).ConfigurePrimaryHttpMessageHandler(() => scenarios);

        services.AddSingleton<CustomerStore>();

        var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        // The context is scoped, so it is resolved inside a scope. EnsureCreated builds the tables
        // from the model only when the database has none, and an existing schema is left as it is.
        scope.ServiceProvider.GetRequiredService<CustomerCommunicationDbContext>().Database.EnsureCreated();
        return provider;
    }

    /// <summary>Sends one request in its own scope, as a host does for each incoming call.</summary>
    public static async Task<TResponse> Send<TResponse>(this IServiceProvider provider, IRequest<TResponse> request)
    {
        using var scope = provider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }
}
