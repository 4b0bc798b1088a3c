/*
 * Asks an external operations endpoint for a customer's channel of one type and brings the stored
 * record in line with the reply. Handle builds an operation with a fresh id, a type string picked
 * from the channel type and the customer id, posts it with a client made for the publisher, and
 * throws on a non-success status or on a reply without a verification flag.
 * HandleCommunicationFromExternalApiAsync then soft-deletes the stored record when the reply is
 * unverified or has no value, confirms it when the values match, or replaces it with a new
 * confirmed record. Each change is saved at once on the injected db context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.GetCommunicationFromExternalApi;
using PublisherBackend.CustomerCommunications.Helpers;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using System.Text;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerCommunications.GetCommunicationFromExternalApi;

public class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfigHubClient _configHub;

    /// <summary>
    /// Sent as the operation's Type, one string for each of the three channel types the switch
    /// below accepts.
    /// </summary>
    private const string OperationTypeForEmail = "GetEmailFromExternalApi";
    private const string OperationTypeForPhone = "GetPhoneFromExternalApi";
    private const string OperationTypeForTelegram = "GetTelegramFromExternalApi";

    public QueryHandler(CustomerCommunicationDbContext dbContext, IHttpClientFactory httpClientFactory, IConfigHubClient configHub)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _configHub = configHub;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken ct)
    {
        // Any other channel type throws here, before any HTTP call is made; Definition carries
        // only the customer id.
        var operation = new Operation()
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = request.ChannelType switch
            {
                CustomerCommunicationType.Email => OperationTypeForEmail,
                CustomerCommunicationType.Phone => OperationTypeForPhone,
                CustomerCommunicationType.Telegram => OperationTypeForTelegram,
                _ => throw new NotImplementedException()
            },
            PublisherId = request.PublisherId,
            CustomerId = request.CustomerId,
            Definition = JObject.FromObject(new { customerId = request.CustomerId })
        };

        var requestContent = new StringContent(JsonConvert.SerializeObject(operation), Encoding.UTF8, "application/json");
        // The client is awaited because it is built per publisher from the config hub, and the
        // path is relative to that client's base address.
        var response = await (await _httpClientFactory.CreateOperationHttpClient(_configHub, request.PublisherId)).PostAsync("/v4/operations", requestContent, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Failed to get communication channel for publisher '{request.PublisherId}' and customer '{request.CustomerId}' using external API.");
        }

        var channelFromExternalApi = JsonConvert.DeserializeObject<CommunicationFromExternalApi>(await response.Content.ReadAsStringAsync(ct));
        // A reply with no IsVerified counts as a failure; its errors are joined for the message,
        // so ["a","b"] gives "a, b" and a missing list gives an empty string.
        if (channelFromExternalApi is null || channelFromExternalApi.IsVerified is null)
        {
            var errors = string.Join(", ", (IEnumerable<string>?)channelFromExternalApi?.Errors ?? Array.Empty<string>());
            throw new Exception($"Failed to get communication channel for publisher '{request.PublisherId}' and customer '{request.CustomerId}' using external API, errors: '{errors}'.");
        }

        return await HandleCommunicationFromExternalApiAsync(channelFromExternalApi, request, ct);
    }

    private async Task<ResultElement> HandleCommunicationFromExternalApiAsync(CommunicationFromExternalApi channelFromExternalApi, Query request, CancellationToken ct)
    {
        // The stored record is matched on the type from the reply, not on the requested type, and
        // only the first non-deleted match is used.
        var dbChannel = await _dbContext.CustomerCommunications
            .NotDeleted()
            .FirstOrDefaultAsync(x => x.Type == channelFromExternalApi.Type && x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId, ct);

        var result = new ResultElement();

        // One timestamp is shared by every write in this call, so DeletedAt, UpdatedAt and
        // CreatedAt set here are equal.
        var now = DateTime.UtcNow;
        // The ! holds because Handle already threw on a null IsVerified; a false flag or a null
        // value both mean the customer has no usable channel of this type.
        if (!channelFromExternalApi.IsVerified!.Value || channelFromExternalApi.CommunicationValue == null)
        {
            if (dbChannel != null)
            {
                // Soft delete: setting DeletedAt makes NotDeleted skip the record in later
                // queries, while the row itself stays.
                dbChannel.DeletedAt = now;
                dbChannel.UpdatedAt = now;
                await _dbContext.SaveChangesAsync(ct);
            }

            result.Channel = null;

            return result;
        }

        if (dbChannel?.Type == CustomerCommunicationType.Phone)
        {
            throw new NotImplementedException();
        }

        var communicationValueFromExternalApi = channelFromExternalApi.CommunicationValue;
        if (dbChannel != null)
        {
            // The stored Value is decoded according to its type before it is compared with the
            // plain value from the reply.
            var communicationValueFromDb = CommunicationSerializer.RetrieveCommunicationValue(dbChannel.Type, dbChannel.Value);

            if (communicationValueFromDb.Equals(communicationValueFromExternalApi, StringComparison.OrdinalIgnoreCase))
            {
                if (!dbChannel.IsConfirmed)
                {
                    dbChannel.IsConfirmed = true;
                    dbChannel.UpdatedAt = now;
                    await _dbContext.SaveChangesAsync(ct);
                }

                result.Channel = CustomerCommunicationMapper.Map(dbChannel);
                return result;
            }

            // A differing value retires the old record with its own save before the new record is
            // added, so this path makes two saves.
            dbChannel.DeletedAt = now;
            dbChannel.UpdatedAt = now;
            await _dbContext.SaveChangesAsync(ct);
        }

        // New records start confirmed because this point is only reached when the reply's
        // IsVerified is true.
        var newDbChannel = new DbCustomerCommunication
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            CustomerId = request.CustomerId,
            IsConfirmed = true,
            CreatedAt = now,
            UpdatedAt = now
        };

        // The value is stored through a type-specific setter; any other type throws here, after an
        // old record may already have been soft-deleted and saved.
        if (channelFromExternalApi.Type == CustomerCommunicationType.Email)
        {
            newDbChannel.SetEmailChannel(communicationValueFromExternalApi);
        }
        else if (channelFromExternalApi.Type == CustomerCommunicationType.Telegram)
        {
            newDbChannel.SetTelegramChannel(communicationValueFromExternalApi);
        }
        else
        {
            throw new NotImplementedException();
        }

        _dbContext.CustomerCommunications.Add(newDbChannel);
        await _dbContext.SaveChangesAsync(ct);

        result.Channel = CustomerCommunicationMapper.Map(newDbChannel);

        return result;
    }
}
