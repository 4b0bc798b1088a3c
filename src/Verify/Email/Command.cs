using MediatR;

namespace PublisherBackend.CustomerCommunications.Verify.Email;

/// <summary>
/// Sends a verification link for the email channel with this Id.
/// </summary>
public sealed record Command(Guid PublisherId, Guid Id) : IRequest;
