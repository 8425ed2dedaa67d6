/*
 * Exposes two shipment message tokens, a tracking URL and a courier service, whose values come
 * from generic attributes stored on the Shipment. The tokens are also advertised as available in
 * message templates. When a tracking URL is stored and the standard nopCommerce tracking URL token
 * is empty, that token is filled with the stored URL.
 */
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Mintsoft.Services
{
    public class MessageTokensEventConsumer :
        IConsumer<EntityTokensAddedEvent<Shipment>>,
        IConsumer<AdditionalTokensAddedEvent>
    {
        protected readonly IGenericAttributeService _genericAttributeService;

        public MessageTokensEventConsumer(IGenericAttributeService genericAttributeService)
        {
            _genericAttributeService = genericAttributeService;
        }

        public async Task HandleEventAsync(EntityTokensAddedEvent<Shipment> eventMessage)
        {
            // A shipment event with no entity adds no tokens at all.
            if (eventMessage.Entity is null)
                return;

            var trackingUrl = await _genericAttributeService.GetAttributeAsync<string>(eventMessage.Entity,
                MintsoftDefaults.ShipmentTrackingUrlAttribute);
            var courierService = await _genericAttributeService.GetAttributeAsync<string>(eventMessage.Entity,
                MintsoftDefaults.ShipmentCourierServiceAttribute);

            // Both tokens are always added, using an empty string when the attribute is missing.
            // The true argument marks the URL as never HTML-encoded; the courier service value is
            // still encoded.
            eventMessage.Tokens.Add(new Token(MintsoftDefaults.TrackingUrlToken, trackingUrl ?? string.Empty, true));
            eventMessage.Tokens.Add(new Token(MintsoftDefaults.CourierServiceToken, courierService ?? string.Empty));

            //replace the nopCommerce tracking URL token with the Mintsoft tracking URL (if available)
            if (string.IsNullOrEmpty(trackingUrl))
                return;

            // Walks the list by index so the matching token can be replaced in place. Only the
            // first token with the nopCommerce tracking URL key is considered, and it is replaced
            // only when its value is empty, so an existing tracking URL is kept.
            for (var i = 0; i < eventMessage.Tokens.Count; i++)
            {
                var token = eventMessage.Tokens[i];
                if (token.Key != MintsoftDefaults.NopTrackingUrlToken)
                    continue;

                if (!string.IsNullOrEmpty(token.Value?.ToString()))
                    break;

                eventMessage.Tokens[i] = new Token(MintsoftDefaults.NopTrackingUrlToken, trackingUrl, true);
                break;
            }
        }

        public Task HandleEventAsync(AdditionalTokensAddedEvent eventMessage)
        {
            //available tokens to message templates
            if (!(eventMessage.TokenGroups?.Any() ?? false) || eventMessage.TokenGroups.Contains(TokenGroupNames.ShipmentTokens))
            {
                eventMessage.AddTokens("%" + MintsoftDefaults.TrackingUrlToken + "%",
                    "%" + MintsoftDefaults.CourierServiceToken + "%");
            }

            return Task.CompletedTask;
        }
    }
}
