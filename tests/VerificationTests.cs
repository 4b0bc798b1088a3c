/*
 * Tests for channel verification: sending links and their cooldown, confirming with a link code,
 * link expiry, marking an address as verified, checks for confirmed types, the remaining cooldown,
 * and the verification cache. Link codes are read back from the events that Host records, and
 * Configure changes a single publisher's verification config. Channels stored with StoreChannels
 * start no verification. Channels made with CreateChannel do start one, which is why LinkCode can
 * be read right after creating them.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;
using Xunit;
using static PublisherBackend.CustomerCommunications.Tests.Host;

namespace PublisherBackend.CustomerCommunications.Tests;

public class VerificationTests
{
    /// <summary>
    /// Config hub key under which Configure places a publisher's verification settings.
    /// </summary>
    private const string VerificationConfigKey = "customerManagement.communicationChannelsVerification";

    [Fact]
    public async Task VerifyEmail_sends_the_link_once_per_cooldown_and_nothing_when_disabled()
    {
        var (publisherId, customerId) = NewCustomer();
        var email = (await StoreChannels(publisherId, customerId, Email("a@example.com"))).Single();

        // The channel was stored without verification, so this command sends the first link.
        await Send(new Verify.Email.Command(publisherId, email.Id));

        var link = Events(customerId, ValidationRequested).Single().Definition["Link"]!.ToString();
        // The link is built from the channel id with the code as a query parameter, which LinkCode
        // later extracts.
        Assert.StartsWith($"https://publisher.localhost/api/communication-channels/{email.Id}/confirm?code=", link);
        // After sending, the helper reports a cache entry for this publisher, customer, type and
        // address.
        using (var scope = Provider.CreateScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<ICommunicationVerificationHelper>()
                .GetFromCacheAsync(publisherId, customerId, CustomerCommunicationType.Email, "a@example.com"));
        // A second request inside the cooldown fails validation with the single error message
        // "isBlocked".
        var blocked = await Assert.ThrowsAsync<ValidationException>(() => Send(new Verify.Email.Command(publisherId, email.Id)));
        Assert.Equal("isBlocked", blocked.Errors.Single().ErrorMessage);

        var (disabledPublisherId, disabledCustomerId) = NewCustomer();
        // A default config does not set Email.IsEnabled, unlike the expiry test below, and the
        // command then sends no link and throws nothing.
        Configure(disabledPublisherId, VerificationConfigKey, new CommunicationChannelsVerificationConfig());
        var disabled = (await StoreChannels(disabledPublisherId, disabledCustomerId, Email("a@example.com"))).Single();
        await Send(new Verify.Email.Command(disabledPublisherId, disabled.Id));
        Assert.Empty(Events(disabledCustomerId, ValidationRequested));
    }

    [Fact]
    public async Task Confirm_with_the_links_code_confirms_the_channel_and_the_customers_email()
    {
        var (publisherId, customerId) = NewCustomer();
        // Creating the channel sends a link, so LinkCode has an event to read.
        var email = await CreateChannel(publisherId, customerId, Email("a@example.com"));

        // A wrong code fails and leaves the row unconfirmed.
        Assert.False((await Send(new Contracts.Confirm.Command(email.Id, "wrong"))).IsSuccess);
        Assert.False(Rows(publisherId, customerId).Single().IsConfirmed);

        var result = await Send(new Contracts.Confirm.Command(email.Id, LinkCode(customerId)));

        // Success returns the customer id with true. The checks below show that it also confirms
        // the row, records a verified event, adds a cache entry and marks the customer's email as
        // confirmed.
        Assert.Equal(new Contracts.Confirm.ResultElement(customerId, true), result);
        Assert.True(Rows(publisherId, customerId).Single().IsConfirmed);
        Assert.Single(Events(customerId, "CommunicationChannelVerified"));
        Assert.True(await Send(new Contracts.ChannelVerificationCache.Get.Query(publisherId, customerId, CustomerCommunicationType.Email)));
        Assert.True(Customers.Get(publisherId, customerId).IsEmailConfirmed);
    }

    [Fact]
    public async Task Confirm_fails_once_the_link_was_used_or_has_expired()
    {
        var (publisherId, customerId) = NewCustomer();
        var email = await CreateChannel(publisherId, customerId, Email("a@example.com"));
        var code = LinkCode(customerId);
        Assert.True((await Send(new Contracts.Confirm.Command(email.Id, code))).IsSuccess);
        // The same code fails on a second use, so each code can be used only once.
        Assert.False((await Send(new Contracts.Confirm.Command(email.Id, code))).IsSuccess);

        var (expiringPublisherId, expiringCustomerId) = NewCustomer();
        // A one-second link lifetime with email verification enabled explicitly, so a link is sent
        // but soon expires.
        Configure(expiringPublisherId, VerificationConfigKey, new CommunicationChannelsVerificationConfig
        {
            VerificationLinkTimeOut = new TimeoutConfig { Seconds = 1 },
            Email = new EmailVerificationConfig { IsEnabled = true }
        });
        var expiring = await CreateChannel(expiringPublisherId, expiringCustomerId, Email("a@example.com"));
        // Waits 1.5 seconds in real time, half a second past the link lifetime.
        await Task.Delay(TimeSpan.FromSeconds(1.5));

        Assert.False((await Send(new Contracts.Confirm.Command(expiring.Id, LinkCode(expiringCustomerId)))).IsSuccess);
        Assert.False(Rows(expiringPublisherId, expiringCustomerId).Single().IsConfirmed);
    }

    [Fact]
    public async Task SetEmailAsVerified_confirms_the_channel_with_that_address()
    {
        var (publisherId, customerId) = NewCustomer();
        await StoreChannels(publisherId, customerId, Email("a@example.com"));

        // Confirms by matching the address alone, with no code.
        await Send(new Contracts.SetEmailAsVerified.Command(publisherId, customerId, "a@example.com"));

        Assert.True(Rows(publisherId, customerId).Single().IsConfirmed);
    }

    [Fact]
    public async Task HasCustomerConfirmedCommunication_is_true_only_for_a_confirmed_type_not_deleted()
    {
        var (publisherId, customerId) = NewCustomer();
        // The email is created already confirmed and the phone unconfirmed, so the two types give
        // opposite answers.
        var email = await CreateChannel(publisherId, customerId, Email("a@example.com"), isConfirmed: true);
        await CreateChannel(publisherId, customerId, Phone("+1", "555"));

        Assert.True(await Send(new Contracts.HasCustomerConfirmedCommunication.Query(publisherId, customerId, CustomerCommunicationType.Email)));
        Assert.False(await Send(new Contracts.HasCustomerConfirmedCommunication.Query(publisherId, customerId, CustomerCommunicationType.Phone)));

        // After deletion the confirmed email no longer counts.
        await Send(new Contracts.Delete.Command(email.Id, publisherId));
        Assert.False(await Send(new Contracts.HasCustomerConfirmedCommunication.Query(publisherId, customerId, CustomerCommunicationType.Email)));
    }

    [Fact]
    public async Task TimeoutRetriever_gives_the_seconds_left_while_the_cooldown_lock_is_held()
    {
        var (publisherId, customerId) = NewCustomer();
        await CreateChannel(publisherId, customerId, Email("a@example.com"));

        // Creating the email started a cooldown, so the seconds left fall between 1 and 60. There
        // is no value for a type or customer without a cooldown.
        Assert.InRange((await Send(new TimeoutRetriever.Query(publisherId, customerId, CustomerCommunicationType.Email)))!.Value, 1, 60);
        Assert.Null(await Send(new TimeoutRetriever.Query(publisherId, customerId, CustomerCommunicationType.Phone)));
        Assert.Null(await Send(new TimeoutRetriever.Query(publisherId, "someone-else", CustomerCommunicationType.Email)));
    }

    [Fact]
    public async Task ChannelVerificationCache_remembers_the_type_and_customer_it_was_added_for()
    {
        var (publisherId, customerId) = NewCustomer();

        // The entry is added only for Phone, and the checks show that it is keyed by both type and
        // customer.
        await Send(new Contracts.ChannelVerificationCache.Add.Command(publisherId, customerId, CustomerCommunicationType.Phone));

        Assert.True(await Send(new Contracts.ChannelVerificationCache.Get.Query(publisherId, customerId, CustomerCommunicationType.Phone)));
        Assert.False(await Send(new Contracts.ChannelVerificationCache.Get.Query(publisherId, customerId, CustomerCommunicationType.Email)));
        Assert.False(await Send(new Contracts.ChannelVerificationCache.Get.Query(publisherId, "someone-else", CustomerCommunicationType.Phone)));
    }
}
