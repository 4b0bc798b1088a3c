/*
 * Declares the operations for verifying a customer communication channel: producing a verification
 * code, sending a verification event, and adding, checking and removing a cache entry keyed by
 * publisher, customer, channel type and value.
 */
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications;

public interface ICommunicationVerificationHelper
{
    string GenerateVerificationCode(
        string customerId,
        string communicationValue,
        CustomerCommunicationType type
    );

    Task SendVerificationEventAsync(CustomerCommunication channel, CancellationToken ct);
    Task AddToCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value);

    Task<bool> GetFromCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value);

    Task RemoveFromCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value);
}
