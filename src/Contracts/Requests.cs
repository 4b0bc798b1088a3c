/*
 * MediatR request records, each in the namespace of the handler folder that answers it. A record
 * implementing IRequest without a type argument expects no result, and the rest name what the
 * handler returns.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.Model.Enums;

// The requests this library's handlers answer, one namespace per handler folder.

namespace PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Add
{
    public sealed record Command(Guid PublisherId, string Key, CustomerCommunicationType ChannelType) : IRequest;
}

namespace PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Get
{
    public sealed record Query(Guid PublisherId, string Key, CustomerCommunicationType ChannelType) : IRequest<bool>;
}

namespace PublisherBackend.CustomerCommunications.Contracts.Confirm
{
    /// <summary>
    /// Program takes Code from the code query parameter of the verification link and prints
    /// IsSuccess.
    /// </summary>
    public sealed record Command(Guid ChannelId, string Code) : IRequest<ResultElement>;

    public sealed record ResultElement(string CustomerId, bool IsSuccess);
}

namespace PublisherBackend.CustomerCommunications.Contracts.Create
{
    /// <summary>
    /// IsConfirmed sets the stored flag. Tests expect an email created with false to get a
    /// verification event and a TimeoutInSeconds, and a phone neither.
    /// </summary>
    public sealed record Command(Guid PublisherId, string CustomerId, CommunicationChannel Channel, bool IsConfirmed)
        : IRequest<CustomerCommunication>;
}

namespace PublisherBackend.CustomerCommunications.Contracts.CreateChannels
{
    /// <summary>
    /// Tests expect the customer's existing channels to be soft-deleted, with one unconfirmed row
    /// per entry, duplicates of a type included.
    /// </summary>
    public sealed record Command(Guid PublisherId, string CustomerId, IReadOnlyCollection<CommunicationChannel> Channels) : IRequest;
}

namespace PublisherBackend.CustomerCommunications.Contracts.Delete
{
    public sealed record Command(Guid ChannelId, Guid PublisherId) : IRequest;
}

namespace PublisherBackend.CustomerCommunications.Contracts.DeleteCustomerCommunications
{
    public sealed record Command(Guid PublisherId, string CustomerId) : IRequest;
}

namespace PublisherBackend.CustomerCommunications.Contracts.Get
{
    /// <summary>
    /// Each null filter is left out. Tests expect NotFoundException when no channel matches.
    /// </summary>
    public sealed record Query(
        Guid PublisherId,
        string CustomerId,
        CustomerCommunicationType? Type = null,
        Guid? CommunicationId = null,
        bool? IsConfirmed = null) : IRequest<CustomerCommunication>;
}

namespace PublisherBackend.CustomerCommunications.Contracts.GetCommunicationFromExternalApi
{
    public sealed record Query(Guid PublisherId, string CustomerId, CustomerCommunicationType ChannelType) : IRequest<ResultElement>;

    /// <summary>
    /// Channel is null when the external API reports no verified value.
    /// </summary>
    public sealed class ResultElement
    {
        public CustomerCommunication? Channel { get; set; }
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.GetCustomerByCommunicationChannel
{
    /// <summary>
    /// Tests expect an empty CustomerId, not an exception, when no channel has that value.
    /// </summary>
    public sealed record Query(Guid PublisherId, CommunicationChannel Channel) : IRequest<ResultElement>;

    public sealed record ResultElement(string CustomerId);
}

namespace PublisherBackend.CustomerCommunications.Contracts.GetPage
{
    /// <summary>
    /// Tests expect Page 1 with Size 2 over three channels to give only the third, with Total still
    /// 3.
    /// </summary>
    public sealed record Query(Guid PublisherId, string CustomerId, int? Page = null, int? Size = null)
        : IRequest<PageableReadOnlyCollection<ResultElement>>, IPageableRequest;

    public sealed record ResultElement(Guid Id, CustomerCommunicationType Type, string Value, object ValueObject, bool IsConfirmed);
}

namespace PublisherBackend.CustomerCommunications.Contracts.HasCustomerConfirmedCommunication
{
    public sealed record Query(Guid PublisherId, string CustomerId, CustomerCommunicationType Type) : IRequest<bool>;
}

namespace PublisherBackend.CustomerCommunications.Contracts.SetEmailAsVerified
{
    public sealed record Command(Guid PublisherId, string CustomerId, string Email) : IRequest;
}

namespace PublisherBackend.CustomerCommunications.Contracts.UpdateChannelsNoChecks
{
    /// <summary>
    /// Tests expect an existing row of the same type to be rewritten under its Id rather than a new
    /// row added, and no verification event.
    /// </summary>
    public sealed record Command(Guid PublisherId, string CustomerId, IReadOnlyCollection<CommunicationChannel> Channels)
        : IRequest<List<CustomerCommunication>>;
}

namespace PublisherBackend.CustomerCommunications.Contracts.UpdatePrimaryPhone
{
    /// <summary>
    /// Carries no CustomerId. Tests expect the customer whose channel holds OldPhone to be moved to
    /// NewPhone.
    /// </summary>
    public sealed record Command(Guid PublisherId, DefPhone OldPhone, DefPhone NewPhone) : IRequest;
}
