/*
 * Contract types shared by requests and answers. CommunicationChannel carries a channel's Type
 * with an untyped JSON Def, whose shape is DefEmail, DefPhone or DefTelegram by type. The config
 * classes hold verification timeouts and per-type switches for reading channels from an external
 * API.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.Contracts;

/// <summary>
/// A stored channel as handed to callers: Value is the stored JSON text, ValueObject its typed Def.
/// </summary>
public record CustomerCommunication(
    Guid Id,
    Guid PublisherId,
    string CustomerId,
    CustomerCommunicationType Type,
    string Value,
    bool IsConfirmed,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    object ValueObject)
{
    /// <summary>
    /// Declared outside the positional members so it can be set after construction. Tests expect it
    /// set after creating an email channel and null for a phone.
    /// </summary>
    public double? TimeoutInSeconds { get; set; }
}

public class CommunicationChannel
{
    public CustomerCommunicationType Type { get; set; }
    /// <summary>
    /// Program builds it with JObject.FromObject, so keys keep C# casing such as "Email"; stored
    /// rows re-serialize it in camel case.
    /// </summary>
    public JObject Def { get; set; } = null!;
}

public class DefEmail
{
    public string Email { get; set; } = null!;
}

public class DefPhone
{
    public string Code { get; set; } = null!;
    public string Number { get; set; } = null!;
}

public class DefTelegram
{
    public string Id { get; set; } = null!;
}

public class CommunicationChannelsVerificationConfig
{
    public TimeoutConfig? ActionVerificationTimeOut { get; set; }
    public TimeoutConfig? VerificationLinkTimeOut { get; set; }
    public EmailVerificationConfig Email { get; set; } = new();
}

public class EmailVerificationConfig
{
    public bool IsEnabled { get; set; }
    public TimeoutConfig? Timeout { get; set; }
}

public class TimeoutConfig
{
    public double Seconds { get; set; }

    /// <summary>
    /// Seconds 90 gives a TimeSpan of 1 minute 30 seconds.
    /// </summary>
    public TimeSpan ToTtl() => TimeSpan.FromSeconds(Seconds);
}

public class ExternalApiSettingsConfig
{
    public bool UseExternalApiToGetEmail { get; set; }
    public bool UseExternalApiToGetPhone { get; set; }
    public bool UseExternalApiToGetTelegram { get; set; }
}

/// <summary>
/// The external API's answer to a Get*FromExternalApi operation; IsVerified null means the lookup failed.
/// </summary>
public class CommunicationFromExternalApi
{
    public CustomerCommunicationType Type { get; set; }
    public bool? IsVerified { get; set; }
    public string? CommunicationValue { get; set; }
    public List<string>? Errors { get; set; }
}
