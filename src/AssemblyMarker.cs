/*
 * Declares an empty sealed record with no members or behavior.
 */
namespace PublisherBackend.CustomerCommunications;

public sealed record AssemblyMarker;
