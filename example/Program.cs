// The library's example host: a new customer of the publisher in appsettings.json gets an email channel,
// confirms it with the code from the verification link, gets a phone channel, and lists both.
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Example;
using PublisherBackend.CustomerManagement;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using Microsoft.Extensions.DependencyInjection;

var settings = Settings.Load();
await using var provider = ExampleHost.Build(settings);
var publisherId = settings.Example.PublisherId;
// A customer of its own each run, so that a second run starts unconfirmed and outside the email cooldown.
var customerId = $"{settings.Example.CustomerId}-{Guid.NewGuid():N}";
provider.GetRequiredService<CustomerStore>().Add(publisherId, customerId);

var email = await provider.Send(new PublisherBackend.CustomerCommunications.Contracts.Create.Command(publisherId, customerId,
    new CommunicationChannel { Type = CustomerCommunicationType.Email, Def = JObject.FromObject(new DefEmail { Email = settings.Example.Email }) }, false));
Console.WriteLine($"Created email channel {email.Id} for customer {customerId}.");

var link = provider.GetRequiredService<ScenariosApiHandler>().Events
    .Last(x => x.CustomerId == customerId && x.Type == "CommunicationChannelValidationRequested")
    .Definition["Link"]!.ToString();
Console.WriteLine($"Verification link: {link}");

var code = HttpUtility.ParseQueryString(new Uri(link).Query)["code"]!;
var confirmed = await provider.Send(new PublisherBackend.CustomerCommunications.Contracts.Confirm.Command(email.Id, code));
Console.WriteLine($"Email channel confirmed: {confirmed.IsSuccess}");

await provider.Send(new PublisherBackend.CustomerCommunications.Contracts.Create.Command(publisherId, customerId,
    new CommunicationChannel { Type = CustomerCommunicationType.Phone, Def = JObject.FromObject(settings.Example.Phone) }, false));

var page = await provider.Send(new PublisherBackend.CustomerCommunications.Contracts.GetPage.Query(publisherId, customerId));
Console.WriteLine($"Channels of customer {customerId} ({page.Total}):");
foreach (var channel in page)
    Console.WriteLine($"  {channel.Type}: {JObject.Parse(channel.Value).ToString(Formatting.None)} confirmed: {channel.IsConfirmed}");
