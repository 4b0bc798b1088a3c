/*
 * Tests how the service reconciles a customer's stored email with what an external API reports.
 * Each test sets the external answer with External, sends requests through Host, and then checks
 * the returned channel and the stored rows, soft-deleted ones included. The first test follows one
 * stored email through three external answers: the same address in another letter case, a new
 * verified address, and an unverified address. The second test turns on the publisher's external
 * email setting and checks what GetPage and Get return when the external side has an address, has
 * none, or has an unverified one.
 */
using Core.Exceptions;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using Xunit;
using static PublisherBackend.CustomerCommunications.Tests.Host;

namespace PublisherBackend.CustomerCommunications.Tests;

public class ExternalApiTests
{
    /// <summary>
    /// Replaces the customer's whole external channel list with one Email entry, so each call
    /// overrides the previous answer instead of adding to it.
    /// </summary>
    private static void External(string customerId, string value, bool isVerified)
        => Settings.ExternalChannels[customerId] = [new ExternalChannel { Type = "Email", Value = value, IsVerified = isVerified }];

    [Fact]
    public async Task GetCommunicationFromExternalApi_brings_the_stored_email_in_line()
    {
        var (publisherId, customerId) = NewCustomer();
        var stored = (await StoreChannels(publisherId, customerId, Email("a@example.com"))).Single();
        var query = new Contracts.GetCommunicationFromExternalApi.Query(publisherId, customerId, CustomerCommunicationType.Email);

        // Only the letter case differs from the stored address, and the test expects the same row
        // id, now confirmed, so no new row is made.
        External(customerId, "A@example.com", true);
        var same = (await Send(query)).Channel!;
        Assert.Equal((stored.Id, true), (same.Id, same.IsConfirmed));

        External(customerId, "b@example.com", true);
        var replaced = (await Send(query)).Channel!;
        var rows = Rows(publisherId, customerId);
        // The original row is kept in the table but marked soft-deleted.
        Assert.NotNull(rows.Single(x => x.Id == stored.Id).DeletedAt);
        // Rows come back oldest first, so rows[0] is the original and rows[1] is the row created
        // for the new address.
        Assert.Equal((replaced.Id, "b@example.com", true), (rows[1].Id, rows[1].Value["email"]!.ToString(), rows[1].IsConfirmed));

        // An unverified external answer yields no channel and soft-deletes every row for the
        // customer, the replacement included.
        External(customerId, "b@example.com", false);
        Assert.Null((await Send(query)).Channel);
        Assert.All(Rows(publisherId, customerId), x => Assert.NotNull(x.DeletedAt));
    }

    [Fact]
    public async Task GetPage_and_Get_take_the_email_from_the_external_api_when_the_publisher_says_so()
    {
        var (publisherId, customerId) = NewCustomer();
        // Shares the first customer's publisher, so the Configure call below applies to it too,
        // but it never gets an external channel before the failure checks.
        var (_, unknownId) = NewCustomer(publisherId);
        // Config hub values are set per publisher, so only this publisher reads the email from the
        // external API.
        Configure(publisherId, "customerManagement.externalApiSettings", new ExternalApiSettingsConfig { UseExternalApiToGetEmail = true });
        External(customerId, "external@example.com", true);
        await StoreChannels(publisherId, customerId, Email("stored@example.com"), Phone("+1", "555"));
        await StoreChannels(publisherId, unknownId, Email("stored@example.com"), Phone("+1", "555"));

        var page = await Send(new Contracts.GetPage.Query(publisherId, customerId));
        // The email comes from the external answer rather than storage, while the phone still
        // comes from storage; the email is listed first.
        Assert.Equal(["external@example.com", "555"], page.Select(x => x.ValueObject is DefEmail e ? e.Email : ((DefPhone)x.ValueObject).Number));
        var email = await Send(new Contracts.Get.Query(publisherId, customerId, CustomerCommunicationType.Email));
        Assert.Equal(("external@example.com", true), (((DefEmail)email.ValueObject).Email, email.IsConfirmed));

        // The stand-in answers an error for a customer it has no channel for.
        Assert.Equal([CustomerCommunicationType.Phone], (await Send(new Contracts.GetPage.Query(publisherId, unknownId))).Select(x => x.Type));
        // Get surfaces the external failure as an exception, while GetPage above drops the email
        // and returns only the phone.
        var failed = await Assert.ThrowsAnyAsync<Exception>(() => Send(new Contracts.Get.Query(publisherId, unknownId, CustomerCommunicationType.Email)));
        Assert.Contains($"No Email channel for customer '{unknownId}'", failed.Message);

        // Once an unverified external address exists, Get raises NotFoundException instead of the
        // external error.
        External(unknownId, "stored@example.com", false);
        await Assert.ThrowsAsync<NotFoundException>(() => Send(new Contracts.Get.Query(publisherId, unknownId, CustomerCommunicationType.Email)));
    }
}
