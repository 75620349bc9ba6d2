// Stands in for the billing servers: the payment proof inbox (PaymentProofEndpointUrl,
// /payment-proof) and the PayMongo premium, support and reseller backend (PremiumPaymentVerifyEndpointUrl,
// /premium-payment, one POST whose "action" picks the work). No money moves here, so every
// payment reads as unpaid: proofs are not accepted, checkout sessions open a page that takes no
// payment and stay unpaid, and a reseller has no paid commission.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CyreDor.StubServer;

public static class BillingStub
{
    public const string UnpaidMessage = "The stand-in billing server took no payment, so this payment is unpaid.";

    private static readonly ConcurrentDictionary<string, DateTimeOffset> CheckoutSessions = new();

    public static void Map(WebApplication app)
    {
        app.MapPost(StubServerApp.PaymentProofPath, () => Results.Json(new JsonObject
        {
            ["success"] = false,
            ["message"] = UnpaidMessage,
            ["submission_id"] = string.Empty
        }));

        app.MapPost(StubServerApp.PremiumPaymentPath, HandlePremiumAsync);

        app.MapGet("/checkout/{sessionId}", (string sessionId) => Results.Text(
            CheckoutSessions.ContainsKey(sessionId)
                ? $"Stand-in checkout {sessionId}: no payment can be made here, so this session stays unpaid."
                : "Unknown checkout session.",
            "text/plain"));
    }

    private static async Task<IResult> HandlePremiumAsync(HttpRequest request)
    {
        var action = await StubJson.ReadActionAsync(request);
        switch (action)
        {
            case "create_premium_checkout":
            case "create_support_checkout":
            {
                var sessionId = "cs_stub_" + Guid.NewGuid().ToString("N");
                CheckoutSessions[sessionId] = DateTimeOffset.UtcNow;
                return Results.Json(new JsonObject
                {
                    ["success"] = true,
                    ["message"] = "Stand-in checkout created. It takes no payment.",
                    ["checkout_session_id"] = sessionId,
                    ["checkout_url"] = $"{request.Scheme}://{request.Host}/checkout/{sessionId}",
                    ["reference_number"] = "STUB-" + sessionId[^8..].ToUpperInvariant()
                });
            }

            case "verify_premium_checkout":
            case "verify_premium_payment":
            case "verify_support_checkout":
                return Results.Json(new JsonObject
                {
                    ["success"] = false,
                    ["paid"] = false,
                    ["message"] = UnpaidMessage
                });

            case "reseller_report":
                return Results.Json(new JsonObject
                {
                    ["success"] = true,
                    ["message"] = "No premium payments were made, so no commission is due.",
                    ["premium_price_centavos"] = 49900,
                    ["commission_per_premium_centavos"] = 10000,
                    ["payout_delay_days"] = 7,
                    ["referrals"] = new JsonArray()
                });

            case "register_reseller":
                return Results.Json(new JsonObject
                {
                    ["success"] = true,
                    ["message"] = "Reseller registration saved."
                });

            case "request_reseller_payout":
                return Results.Json(new JsonObject
                {
                    ["success"] = false,
                    ["message"] = "No paid commission is available for payout."
                });

            default:
                return Results.Json(new JsonObject
                {
                    ["success"] = false,
                    ["message"] = $"Unknown billing action '{action}'."
                }, statusCode: StatusCodes.Status400BadRequest);
        }
    }
}
