/*
 * Turns a stored JSON communication definition into either its typed definition object or its
 * single identifying string, choosing the definition class from the communication type. Both are
 * extension methods on the type enum, and any type other than Phone, Telegram or Email throws
 * ArgumentOutOfRangeException.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.Helpers;

public static class CommunicationSerializer
{
    public static string RetrieveCommunicationValue(this CustomerCommunicationType type, JObject communicationValueObject)
    {
        return type switch
        {
            CustomerCommunicationType.Phone => communicationValueObject.ToObject<DefPhone>().Number,
            CustomerCommunicationType.Telegram => communicationValueObject.ToObject<DefTelegram>().Id,
            CustomerCommunicationType.Email => communicationValueObject.ToObject<DefEmail>().Email,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
    
    /// <summary>
    /// Returns the typed definition boxed as object, so callers must know the communication type to
    /// cast it back.
    /// </summary>
    public static object ConvertCommunicationDefToObject(this CustomerCommunicationType type, JObject value)
    {
        return type switch
        {
            CustomerCommunicationType.Phone => value.ToObject<DefPhone>(),
            CustomerCommunicationType.Telegram => value.ToObject<DefTelegram>(),
            CustomerCommunicationType.Email => value.ToObject<DefEmail>(),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
}
