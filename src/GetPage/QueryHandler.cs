/*
 * Builds one page of a customer's communication channels across email, phone and telegram. For
 * each type a per-publisher config flag picks the source: the external API query sent through the
 * mediator, or the stored non-deleted records. The three lists are joined in the order email,
 * phone, telegram, counted, and then sliced to the requested page in memory.
 */
using MediatR;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.GetPage;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.Model.Enums;
using Query = PublisherBackend.CustomerCommunications.Contracts.GetPage.Query;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Storage.Models;
using Microsoft.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore;
using Core.Contracts;

namespace PublisherBackend.CustomerCommunications.GetPage;

public class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public QueryHandler(CustomerCommunicationDbContext dbContext, IConfigHubClient configHub, IMediator mediator)
    {
        _dbContext = dbContext;
        _configHub = configHub;
        _mediator = mediator;
    }

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken ct)
    {
        // Settings are read per publisher; each of the three flags picks the source for one
        // channel type only.
        var externalApiSettings = await _configHub.GetValue<ExternalApiSettingsConfig>("customerManagement.externalApiSettings", request.PublisherId);

        // The three lookups run one after another, and their order fixes the order of channels in
        // the combined list.
        var emailChannels = await GetChannelsByTypeAsync(request.PublisherId, request.CustomerId, CustomerCommunicationType.Email, externalApiSettings.UseExternalApiToGetEmail, ct);
        var phoneChannels = await GetChannelsByTypeAsync(request.PublisherId, request.CustomerId, CustomerCommunicationType.Phone, externalApiSettings.UseExternalApiToGetPhone, ct);
        var telegramChannels = await GetChannelsByTypeAsync(request.PublisherId, request.CustomerId, CustomerCommunicationType.Telegram, externalApiSettings.UseExternalApiToGetTelegram, ct);

        var allChannels = emailChannels.Concat(phoneChannels).Concat(telegramChannels).ToList();
        // The total counts every channel found, before paging, so callers can work out how many
        // pages there are.
        var total = allChannels.Count;

        // The slice is taken in memory: page 0 skips nothing, and page 2 with size 10 skips 20
        // items and returns items 21 to 30.
        var (page, size) = request.As<IPageableRequest>().GetNormalizedValues();
        allChannels = allChannels.Skip((int)(page * size)).Take((int)size).ToList();

        return new PageableReadOnlyCollection<ResultElement>(total, allChannels.Select(x => new ResultElement(x.Id, x.Type, x.Value, x.ValueObject, x.IsConfirmed)).ToList());
    }

    private async Task<List<CustomerCommunication>> GetChannelsByTypeAsync(
        Guid publisherId, 
        string customerId, 
        CustomerCommunicationType channelType, 
        bool shouldGetFromExternalApi, 
        CancellationToken ct)
    {
        var totalChannelsForType = new List<CustomerCommunication>();

        // A type comes either from the external API or from the database, never from both.
        if (shouldGetFromExternalApi)
        {
            var channelFromExternalApi = await GetCommunicationsFromExternalApiAsync(publisherId, customerId, channelType, ct);
            if (channelFromExternalApi.Any())
            {
                totalChannelsForType.AddRange(channelFromExternalApi);
            }
        }
        else
        {
            var channelsFromDb = await GetCommunicationsFromDbAsync(publisherId, customerId, channelType, ct);
            if (channelsFromDb != null && channelsFromDb.Any())
            {
                totalChannelsForType.AddRange(channelsFromDb);
            }
        }

        return totalChannelsForType;
    }

    private async Task<List<CustomerCommunication>> GetCommunicationsFromExternalApiAsync(Guid publisherId, string customerId, CustomerCommunicationType channelType, CancellationToken ct)
    {
        var result = new List<CustomerCommunication>();

        // Any exception from the send is caught, so a failing external lookup only leaves this
        // type empty and the rest of the page is still built.
        try
        {
            // The external query yields at most one channel, so this list holds zero or one item.
            var resultChannel = await _mediator.Send(new PublisherBackend.CustomerCommunications.Contracts.GetCommunicationFromExternalApi.Query(publisherId, customerId, channelType), ct);
            if (resultChannel.Channel != null)
            {
                result.Add(resultChannel.Channel);
            }

            return result;
        }
        catch (Exception)
        {
            return result;
        }
    }

    private async Task<List<CustomerCommunication>?> GetCommunicationsFromDbAsync(Guid publisherId, string customerId, CustomerCommunicationType channelType, CancellationToken ct)
    {
        var channelFromDb = await _dbContext.CustomerCommunications
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId && x.PublisherId == publisherId && x.Type == channelType)
            .ToListAsync(ct);
        // Returns null rather than an empty list when there are no rows, which is why the caller
        // checks for null before using the result.
        return channelFromDb.Any() ? channelFromDb.Select(CustomerCommunicationMapper.Map).ToList() : null;
    }
}
