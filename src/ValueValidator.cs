/*
 * Checks that a communication channel is present and that its Def JSON, converted to the shape for
 * its type, holds the required fields. Phone needs a code and a number, Telegram needs an id, and
 * email needs a non-empty address that MailAddress accepts. Any failing check yields the message
 * "invalid".
 */
using System;
using System.Net.Mail;
using FluentValidation;
using Newtonsoft.Json;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications;

public class ValueValidator : AbstractValidator<CommunicationChannel>
{
    public ValueValidator()
    {
        // With the Stop cascade, a null channel reports only "missing" and the predicate never
        // runs.
        RuleFor(r => r)
            .Cascade(CascadeMode.Stop)
            .NotNull()
            .WithMessage("missing")
            .Must(request =>
            {
                var isValid = false;
                switch (request.Type)
                {
                    case CustomerCommunicationType.Phone:
                        var phoneDef = request.Def?.ToObject<DefPhone>();
                        isValid = phoneDef != null && !string.IsNullOrEmpty(phoneDef.Code) && !string.IsNullOrEmpty(phoneDef.Number);
                        break;
                    
                    case CustomerCommunicationType.Telegram:
                        var telegramDef = request.Def?.ToObject<DefTelegram>();
                        isValid = telegramDef != null && !string.IsNullOrEmpty(telegramDef.Id);
                        break;
                    
                    case CustomerCommunicationType.Email:
                        // Conversion happens outside the try, so a Def that cannot be converted
                        // throws instead of failing validation.
                        var emailDef = request.Def?.ToObject<DefEmail>();
                        
                        try
                        {
                            if (emailDef == null || string.IsNullOrEmpty(emailDef.Email))
                            {
                                isValid = false;
                            }
                            else
                            {
                                // Construction serves only as a format check; a malformed address
                                // throws, and the catch marks it invalid.
                                _ = new MailAddress(emailDef.Email);
                                isValid = true;
                            }
                        }
                        catch
                        {
                            isValid = false;
                        }
                        break;
                    
                    default:
                        // Types other than these three throw from inside the predicate rather than
                        // producing a validation message.
                        throw new ArgumentOutOfRangeException();
                }

                return isValid;
            })
            .WithMessage("invalid");
    }
}
