/*
 * Exercises the library's request handlers end to end through the shared Host helpers. Each test
 * checks three kinds of outcome: the returned contracts, the stored rows (which Rows returns with
 * soft-deleted ones included), and side effects in the customer store and in the
 * ValidationRequested events the scenarios handler received. Every assertion filters by the
 * customer ids from NewCustomer, which keeps tests from reading each other's rows and events.
 */
using Core.Exceptions;
using FluentValidation;
using PublisherBackend.Model.Enums;
using Xunit;
using static PublisherBackend.CustomerCommunications.Tests.Host;

namespace PublisherBackend.CustomerCommunications.Tests;

public class ChannelTests
{
    /// <summary>
    /// An email is stored unconfirmed with a timeout, and one event's Definition names it under
    /// "Email", while the row keeps it under camelCase "email".
    /// </summary>
    [Fact]
    public async Task Create_stores_an_email_unconfirmed_and_sends_its_verification_but_a_phone_gets_none()
    {
        var (publisherId, customerId) = NewCustomer();

        var email = await CreateChannel(publisherId, customerId, Email("a@example.com"));

        Assert.False(email.IsConfirmed);
        Assert.InRange(email.TimeoutInSeconds!.Value, 1, 60);
        Assert.Equal("a@example.com", Events(customerId, ValidationRequested).Single().Definition["Email"]!.ToString());
        var row = Rows(publisherId, customerId).Single();
        Assert.Equal((email.Id, false, "a@example.com"), (row.Id, row.IsConfirmed, row.Value["email"]!.ToString()));

        // A second customer, so the phone's check for no events cannot see the email's event.
        var (_, phoneCustomerId) = NewCustomer(publisherId);
        var phone = await CreateChannel(publisherId, phoneCustomerId, Phone("+1", "555"));
        Assert.Null(phone.TimeoutInSeconds);
        Assert.Empty(Events(phoneCustomerId, ValidationRequested));
    }

    /// <summary>
    /// Validation failures come back as short codes. "missing" is for an empty customer id,
    /// "notFound" for an unknown one, and "invalid" for a malformed address, an empty phone code or
    /// a null Def.
    /// </summary>
    [Fact]
    public async Task Create_validator_rejects_missing_and_unknown_customers_and_invalid_values()
    {
        var (publisherId, customerId) = NewCustomer();

        // Fails unless the call throws ValidationException with exactly one error, and returns
        // that error's message.
        async Task<string> Error(string id, Contracts.CommunicationChannel channel)
            => (await Assert.ThrowsAsync<ValidationException>(() => CreateChannel(publisherId, id, channel))).Errors.Single().ErrorMessage;

        Assert.Equal("missing", await Error("", Email("a@example.com")));
        Assert.Equal("notFound", await Error("not-a-customer", Email("a@example.com")));
        Assert.Equal("invalid", await Error(customerId, Email("not an address")));
        Assert.Equal("invalid", await Error(customerId, Phone("", "555")));
        Assert.Equal("invalid", await Error(customerId, new() { Type = CustomerCommunicationType.Email, Def = null! }));
        // None of the rejected calls wrote a row.
        Assert.Empty(Rows(publisherId, customerId));
    }

    /// <summary>
    /// The old telegram row is soft-deleted and three unconfirmed rows appear, two of them emails.
    /// The customer takes the phone and the last email, but only the first email gets a
    /// verification event.
    /// </summary>
    [Fact]
    public async Task CreateChannels_replaces_the_channels_and_updates_the_customer()
    {
        var (publisherId, customerId) = NewCustomer();
        var old = await CreateChannel(publisherId, customerId, Telegram("old"));

        await Send(new Contracts.CreateChannels.Command(publisherId, customerId,
            [Email("first@example.com"), Email("second@example.com"), Phone("+44", "777")]));

        var rows = Rows(publisherId, customerId);
        Assert.NotNull(rows.Single(x => x.Id == old.Id).DeletedAt);
        Assert.Equal(3, rows.Count(x => x.DeletedAt == null && !x.IsConfirmed));
        var customer = Customers.Get(publisherId, customerId);
        Assert.Equal(("+44", "777", "second@example.com"), (customer.PhoneCode, customer.PhoneNumber, customer.Email));
        Assert.Equal("first@example.com", Events(customerId, ValidationRequested).Single().Definition["Email"]!.ToString());

        // 99 is no defined CustomerCommunicationType.
        var unhandled = new Contracts.CommunicationChannel { Type = (CustomerCommunicationType)99, Def = Telegram("new").Def };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => Send(new Contracts.CreateChannels.Command(publisherId, customerId, [unhandled])));
        // Still the three rows from before, so the failed call deleted nothing.
        Assert.Equal(3, Rows(publisherId, customerId).Count(x => x.DeletedAt == null));
    }

    /// <summary>
    /// Null filters are ignored, so type alone finds the phone and id alone finds the email, whose
    /// ValueObject is a DefEmail. Both channels are unconfirmed, so IsConfirmed true matches
    /// nothing.
    /// </summary>
    [Fact]
    public async Task Get_applies_its_filters_and_throws_when_nothing_matches()
    {
        var (publisherId, customerId) = NewCustomer();
        var email = await CreateChannel(publisherId, customerId, Email("a@example.com"));
        var phone = await CreateChannel(publisherId, customerId, Phone("+1", "555"));

        Assert.Equal(phone.Id, (await Send(new Contracts.Get.Query(publisherId, customerId, CustomerCommunicationType.Phone))).Id);
        var byId = await Send(new Contracts.Get.Query(publisherId, customerId, CommunicationId: email.Id));
        Assert.Equal((email.Id, "a@example.com"), (byId.Id, ((Contracts.DefEmail)byId.ValueObject).Email));
        Assert.NotNull(byId.TimeoutInSeconds);
        await Assert.ThrowsAsync<NotFoundException>(() => Send(new Contracts.Get.Query(publisherId, customerId, IsConfirmed: true)));
        await Assert.ThrowsAsync<NotFoundException>(() => Send(new Contracts.Get.Query(publisherId, customerId, CustomerCommunicationType.Telegram)));
    }

    /// <summary>
    /// Channels are stored as Telegram, Phone, Email but come back in enum order.
    /// </summary>
    [Fact]
    public async Task GetPage_lists_email_then_phone_then_telegram_and_cuts_the_page()
    {
        var (publisherId, customerId) = NewCustomer();
        await StoreChannels(publisherId, customerId, Telegram("tg"), Phone("+1", "555"), Email("a@example.com"));

        var all = await Send(new Contracts.GetPage.Query(publisherId, customerId));
        Assert.Equal([CustomerCommunicationType.Email, CustomerCommunicationType.Phone, CustomerCommunicationType.Telegram], all.Select(x => x.Type));

        // Page is zero-based: page 1 of size 2 skips two and holds the third channel, while Total
        // counts all three.
        var second = await Send(new Contracts.GetPage.Query(publisherId, customerId, 1, 2));
        Assert.Equal(3, second.Total);
        Assert.Equal(CustomerCommunicationType.Telegram, second.Single().Type);

        // A page past the end is empty rather than an error, and Total still counts all.
        var beyond = await Send(new Contracts.GetPage.Query(publisherId, customerId, 5, 2));
        Assert.Equal(3, beyond.Total);
        Assert.Empty(beyond);
    }

    /// <summary>
    /// StoreChannels seeds the email without a verification event, so the single event checked
    /// below comes from the update. Even after SetEmailAsVerified, the updated row is unconfirmed.
    /// </summary>
    [Fact]
    public async Task Update_stores_the_new_value_unconfirmed_and_is_blocked_during_the_cooldown()
    {
        var (publisherId, customerId) = NewCustomer();
        var email = (await StoreChannels(publisherId, customerId, Email("a@example.com"))).Single();
        await Send(new Contracts.SetEmailAsVerified.Command(publisherId, customerId, "a@example.com"));

        var updated = await Send(new Update.Command(email.Id, publisherId, customerId, Email("b@example.com").Def));

        Assert.False(updated.IsConfirmed);
        Assert.NotNull(updated.TimeoutInSeconds);
        var row = Rows(publisherId, customerId).Single();
        Assert.Equal(("b@example.com", false), (row.Value["email"]!.ToString(), row.IsConfirmed));
        Assert.Equal("b@example.com", Events(customerId, ValidationRequested).Single().Definition["Email"]!.ToString());

        var blocked = await Assert.ThrowsAsync<ValidationException>(
            () => Send(new Update.Command(email.Id, publisherId, customerId, Email("c@example.com").Def)));
        Assert.Equal("isBlocked", blocked.Errors.Single().ErrorMessage);
        Assert.Equal("b@example.com", Rows(publisherId, customerId).Single().Value["email"]!.ToString());
    }

    /// <summary>
    /// Storing only an email again rewrites the existing email row under its Id and leaves the
    /// phone row, so each type keeps one row.
    /// </summary>
    [Fact]
    public async Task UpdateChannelsNoChecks_upserts_one_row_per_type()
    {
        var (publisherId, customerId) = NewCustomer();
        await StoreChannels(publisherId, customerId, Email("a@example.com"), Phone("+1", "555"));

        var result = await StoreChannels(publisherId, customerId, Email("b@example.com"));

        var rows = Rows(publisherId, customerId);
        Assert.Equal(2, rows.Count);
        Assert.Equal(result.Single().Id, rows.Single(x => x.Type == CustomerCommunicationType.Email).Id);
        Assert.Equal("b@example.com", rows.Single(x => x.Type == CustomerCommunicationType.Email).Value["email"]!.ToString());
        Assert.Empty(Events(customerId, ValidationRequested));
    }

    /// <summary>
    /// The command finds the customer by the old phone value. The old row is soft-deleted and the
    /// live one stores the new number under "number".
    /// </summary>
    [Fact]
    public async Task UpdatePrimaryPhone_moves_the_customer_to_the_new_phone()
    {
        var (publisherId, customerId) = NewCustomer();
        var old = await CreateChannel(publisherId, customerId, Phone("+1", "555"));

        await Send(new Contracts.UpdatePrimaryPhone.Command(publisherId,
            new Contracts.DefPhone { Code = "+1", Number = "555" }, new Contracts.DefPhone { Code = "+2", Number = "666" }));

        var customer = Customers.Get(publisherId, customerId);
        Assert.Equal(("+2", "666"), (customer.PhoneCode, customer.PhoneNumber));
        var rows = Rows(publisherId, customerId);
        Assert.NotNull(rows.Single(x => x.Id == old.Id).DeletedAt);
        Assert.Equal("666", rows.Single(x => x.DeletedAt == null).Value["number"]!.ToString());
    }

    /// <summary>
    /// Only the phone row gets DeletedAt. Deleting it again throws NotFoundException, so a deleted
    /// row is not found a second time.
    /// </summary>
    [Fact]
    public async Task Delete_soft_deletes_one_channel_once()
    {
        var (publisherId, customerId) = NewCustomer();
        var phone = await CreateChannel(publisherId, customerId, Phone("+1", "555"));
        await CreateChannel(publisherId, customerId, Telegram("tg"));

        await Send(new Contracts.Delete.Command(phone.Id, publisherId));

        Assert.Equal([phone.Id], Rows(publisherId, customerId).Where(x => x.DeletedAt != null).Select(x => x.Id));
        await Assert.ThrowsAsync<NotFoundException>(() => Send(new Contracts.Delete.Command(phone.Id, publisherId)));
    }

    /// <summary>
    /// The other customer holds the same phone value and keeps its row live.
    /// </summary>
    [Fact]
    public async Task DeleteCustomerCommunications_deletes_only_that_customers_channels()
    {
        var (publisherId, customerId) = NewCustomer();
        var (_, otherId) = NewCustomer(publisherId);
        await StoreChannels(publisherId, customerId, Phone("+1", "555"), Telegram("tg"));
        await StoreChannels(publisherId, otherId, Phone("+1", "555"));

        await Send(new Contracts.DeleteCustomerCommunications.Command(publisherId, customerId));

        Assert.All(Rows(publisherId, customerId), x => Assert.NotNull(x.DeletedAt));
        Assert.Null(Rows(publisherId, otherId).Single().DeletedAt);
    }

    /// <summary>
    /// An unknown value gives an empty CustomerId instead of throwing.
    /// </summary>
    [Fact]
    public async Task GetCustomerByCommunicationChannel_finds_the_owner_by_value()
    {
        var (publisherId, customerId) = NewCustomer();
        await CreateChannel(publisherId, customerId, Phone("+1", "555"));

        Assert.Equal(customerId, (await Send(new Contracts.GetCustomerByCommunicationChannel.Query(publisherId, Phone("+1", "555")))).CustomerId);
        Assert.Equal("", (await Send(new Contracts.GetCustomerByCommunicationChannel.Query(publisherId, Phone("+1", "556")))).CustomerId);
    }
}
