/*
 * Shared wiring for the tests: builds one service provider from the loaded Settings and offers
 * helpers that send MediatR requests, add customers, build channel definitions, read stored rows,
 * read recorded scenario events and set config hub values. Settings and Provider are static
 * readonly, so they are created once per process, and every test changes the same config hub and
 * external channel maps. Tests stay apart by taking new publisher and customer ids from
 * NewCustomer.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Example;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.CustomerManagement;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using Xunit;

// The tests share one host, its config hub document and its stand-ins' data.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PublisherBackend.CustomerCommunications.Tests;

/// <summary>The example's wiring against MariaDB and Redis; each test takes fresh publisher and customer ids.</summary>
public static class Host
{
    /// <summary>
    /// Event type under which the verification link is recorded; LinkCode and the verification
    /// tests look events up by it.
    /// </summary>
    public const string ValidationRequested = "CommunicationChannelValidationRequested";
    public static readonly Settings Settings = Settings.Load();
    public static readonly ServiceProvider Provider = ExampleHost.Build(Settings);
    public static CustomerStore Customers => Provider.GetRequiredService<CustomerStore>();

    public static Task<T> Send<T>(IRequest<T> request) => Provider.Send(request);

    public static (Guid PublisherId, string CustomerId) NewCustomer(Guid? publisherId = null)
    {
        // Reuses the given publisher id so several customers can share one publisher's config; the
        // customer id is unique through a new Guid in N format.
        var customer = (publisherId ?? Guid.NewGuid(), $"customer-{Guid.NewGuid():N}");
        // Registers the customer in CustomerStore, where the confirm test later reads
        // IsEmailConfirmed back.
        Customers.Add(customer.Item1, customer.Item2);
        return customer;
    }

    public static CommunicationChannel Email(string email) => Channel(CustomerCommunicationType.Email, new DefEmail { Email = email });
    public static CommunicationChannel Phone(string code, string number) => Channel(CustomerCommunicationType.Phone, new DefPhone { Code = code, Number = number });
    public static CommunicationChannel Telegram(string id) => Channel(CustomerCommunicationType.Telegram, new DefTelegram { Id = id });

    /// <summary>
    /// JObject.FromObject turns the typed definition into the JSON Def carried by the commands.
    /// </summary>
    private static CommunicationChannel Channel(CustomerCommunicationType type, object def) => new() { Type = type, Def = JObject.FromObject(def) };

    public static Task<CustomerCommunication> CreateChannel(Guid publisherId, string customerId, CommunicationChannel channel, bool isConfirmed = false)
        => Send(new Contracts.Create.Command(publisherId, customerId, channel, isConfirmed));

    /// <summary>Stores channels without starting a verification or its cooldown.</summary>
    public static Task<List<CustomerCommunication>> StoreChannels(Guid publisherId, string customerId, params CommunicationChannel[] channels)
        => Send(new Contracts.UpdateChannelsNoChecks.Command(publisherId, customerId, channels));

    /// <summary>All of the customer's rows as stored, soft-deleted ones included, oldest first.</summary>
    public static List<DbCustomerCommunication> Rows(Guid publisherId, string customerId)
    {
        // A separate scope gives a DbContext apart from the handlers' ones, and AsNoTracking reads
        // rows as they now stand in the database.
        using var scope = Provider.CreateScope();
        return scope.ServiceProvider.GetRequiredService<CustomerCommunicationDbContext>().CustomerCommunications.AsNoTracking()
            .Where(x => x.PublisherId == publisherId && x.CustomerId == customerId).OrderBy(x => x.CreatedAt).ToList();
    }

    /// <summary>
    /// Events come from the ScenariosApiHandler singleton and are filtered by customer and type in
    /// recorded order.
    /// </summary>
    public static List<Event> Events(string customerId, string type)
        => Provider.GetRequiredService<ScenariosApiHandler>().Events.Where(x => x.CustomerId == customerId && x.Type == type).ToList();

    /// <summary>The code in the customer's last verification link.</summary>
    public static string LinkCode(string customerId)
        => Events(customerId, ValidationRequested).Last().Definition["Link"]!.ToString().Split("code=")[1];

    /// <summary>Sets a config hub value for this publisher alone.</summary>
    public static void Configure(Guid publisherId, string key, object value)
    {
        // Creates the publisher's entry, keyed by the Guid string, on first use; later calls add
        // or overwrite single keys inside it.
        var entry = (JObject)(Settings.ConfigHub[publisherId.ToString()] ??= new JObject());
        entry[key] = JToken.FromObject(value);
    }
}
