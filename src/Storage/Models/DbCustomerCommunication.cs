/*
 * A stored channel row. The constructor, SetEmailChannel and SetTelegramChannel all go through
 * SetValueAndType. That method turns the untyped Def into its typed object and serializes it back
 * with camelCase property names, so tests read keys such as "email" and "number" whatever casing
 * the caller used. DeletedAt marks soft deletion.
 */
using Core.Storage.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Helpers;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.Storage.Models;

/// <summary>
/// One channel row; Value holds the typed Def as JSON with lower-case names, e.g. {"email": "..."}.
/// </summary>
public class DbCustomerCommunication : ISoftDeletable
{
    /// <summary>
    /// One shared serializer; its contract resolver writes a property such as DefEmail.Email as
    /// "email".
    /// </summary>
    private static readonly JsonSerializer ValueSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    });

    /// <summary>
    /// Creates an empty row: Id is Guid.Empty and Value null until assigned.
    /// </summary>
    public DbCustomerCommunication()
    {
    }

    public DbCustomerCommunication(Guid publisherId, string customerId, CustomerCommunicationType type, JObject def, bool isConfirmed)
    {
        Id = Guid.NewGuid();
        PublisherId = publisherId;
        CustomerId = customerId;
        IsConfirmed = isConfirmed;
        // One UtcNow read feeds both stamps, so a new row has CreatedAt equal to UpdatedAt.
        CreatedAt = UpdatedAt = DateTime.UtcNow;
        SetValueAndType(type, def);
    }

    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public CustomerCommunicationType Type { get; set; }
    public JObject Value { get; set; } = null!;
    public bool IsConfirmed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }

    public static JObject SerializeChannel(CustomerCommunicationType type, JObject def)
    {
        return JObject.FromObject(type.ConvertCommunicationDefToObject(def), ValueSerializer);
    }

    public void SetValueAndType(CustomerCommunicationType type, JObject def)
    {
        Type = type;
        Value = SerializeChannel(type, def);
    }

    public void SetEmailChannel(string email)
    {
        SetValueAndType(CustomerCommunicationType.Email, JObject.FromObject(new DefEmail { Email = email }));
    }

    public void SetTelegramChannel(string id)
    {
        SetValueAndType(CustomerCommunicationType.Telegram, JObject.FromObject(new DefTelegram { Id = id }));
    }
}
