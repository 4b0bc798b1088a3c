/*
 * Starts email verification for one stored channel. Publisher settings from the config hub
 * override option defaults, and when email verification is disabled the request returns without
 * doing anything. The non-deleted channel is loaded by publisher and id. A lock per publisher and
 * customer is then taken, with the configured timeout as its TTL; if the lock is already held, a
 * validation error "isBlocked" is raised. Under the lock the verification event is sent, then the
 * channel value is flagged in the verification cache. The lock object is disposed whether or not
 * these steps succeed.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Core.Exceptions;
using Core.Locking;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Helpers;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.Verify.Email;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IConfigHubClient _configHub;
    private readonly CommunicationChannelsVerificationConfig _communicationChannelsVerificationConfig;
    private readonly ICommunicationVerificationHelper _verificationHelper;
    private readonly ILockManager _lockManager;

    public CommandHandler(
        CustomerCommunicationDbContext dbContext,
        IConfigHubClient configHub,
        IOptions<CommunicationChannelsVerificationConfig> defaultOptions,
        ICommunicationVerificationHelper verificationHelper,
        ILockManager lockManager)
    {
        _dbContext = dbContext;
        _configHub = configHub;
        _communicationChannelsVerificationConfig = defaultOptions.Value;
        _verificationHelper = verificationHelper;
        _lockManager = lockManager;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var fromConfig = await _configHub.GetValue<CommunicationChannelsVerificationConfig>("customerManagement.communicationChannelsVerification", request.PublisherId);
        // The whole Email section falls back to defaults when the publisher has no config or no
        // Email entry.
        var emailVerificationConfig = fromConfig?.Email ?? _communicationChannelsVerificationConfig.Email;

        if (!emailVerificationConfig.IsEnabled)
            return;

        // The timeout falls back separately, so a publisher Email section without a timeout still
        // gets the default one.
        var timeout = emailVerificationConfig.Timeout ?? _communicationChannelsVerificationConfig.Email.Timeout;
        
        // Matching on publisher as well as id makes a channel that belongs to another publisher
        // report not found.
        var entity = await _dbContext.CustomerCommunications
                         .NotDeleted()
                         .FirstOrDefaultAsync(x => x.PublisherId == request.PublisherId && x.Id == request.Id, cancellationToken)
                     ?? throw new NotFoundException();

        // The lock is keyed by customer, not by channel, so all email channels of one customer
        // under a publisher share one lock.
        var lockId = CacheKeyBuilder.GetEmailLockId(entity.PublisherId, entity.CustomerId);

        // check whether lock exists or not. If exists - validation error
        if (await _lockManager.IsLocked(lockId))
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("@", "isBlocked")
            });
        }

        // Between IsLocked and this call another request can take the lock; a null result is
        // reported as "isBlocked" too.
        var lockObject = await _lockManager.TryAcquireNonDisposable(lockId, ttl: timeout.ToTtl())
                         ?? throw new ValidationException(new[] { new ValidationFailure("@", "isBlocked") });
        try
        {
            var channel = CustomerCommunicationMapper.Map(entity);
            await _verificationHelper.SendVerificationEventAsync(channel, cancellationToken);

            // The cache key uses the value extracted from the stored entity, so later lookups must
            // pass the same extracted value.
            var value = CommunicationSerializer.RetrieveCommunicationValue(channel.Type, entity.Value);
            await _verificationHelper.AddToCacheAsync(entity.PublisherId, entity.CustomerId, entity.Type, value);
        }
        finally
        {
            lockObject.Dispose();
        }
    }
}
