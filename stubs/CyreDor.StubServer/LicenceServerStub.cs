// Stands in for the activation/licence server (EndpointUrl, /cyredor-activate) and the licence
// admin backend (AdminEndpointUrl, /cyredor-admin-licenses). Both take one POST whose "action"
// picks the work. A licence server stand-in grants nothing: every action is refused with a
// message, so no licence, account or credit can be had from it.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CyreDor.StubServer;

public static class LicenceServerStub
{
    public const string RefusalMessage = "This is the CyreDor stand-in licence server: it issues no licences, so the request was refused.";

    public static void Map(WebApplication app)
    {
        app.MapPost(StubServerApp.ActivationPath, (Delegate)RefuseAsync);
        app.MapPost(StubServerApp.AdminPath, (Delegate)RefuseAsync);
    }

    private static async Task<IResult> RefuseAsync(HttpRequest request)
    {
        var action = await StubJson.ReadActionAsync(request);
        return Results.Json(new JsonObject
        {
            ["success"] = false,
            ["activated"] = false,
            ["message"] = string.IsNullOrWhiteSpace(action) ? RefusalMessage : $"{RefusalMessage} (action: {action})"
        }, statusCode: StatusCodes.Status403Forbidden);
    }
}
