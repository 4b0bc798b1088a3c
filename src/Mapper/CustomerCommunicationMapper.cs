/*
 * Converts a stored communication entity into the contract record, copying its columns field by
 * field.
 */
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Helpers;
using PublisherBackend.CustomerCommunications.Storage.Models;

namespace PublisherBackend.CustomerCommunications.Mapper;

public static class CustomerCommunicationMapper
{
    public static CustomerCommunication Map(this DbCustomerCommunication entity)
    {
        return new CustomerCommunication(
            entity.Id,
            entity.PublisherId,
            entity.CustomerId,
            entity.Type,
            entity.Value.ToString(),
            entity.IsConfirmed,
            entity.CreatedAt,
            entity.UpdatedAt,
            entity.Type.ConvertCommunicationDefToObject(entity.Value)
        );
    }
}
