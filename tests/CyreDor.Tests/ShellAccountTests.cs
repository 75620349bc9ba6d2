/*
 * Opens a support checkout session and verifies it against the fixture's server, expecting the
 * session to be created but the verification to fail as unpaid.
 */
using CyreDor.Application.Services;
using CyreDor.StubServer;
using Xunit;

namespace CyreDor.Tests;

[Collection("Online services")]
public sealed class ShellAccountTests(OnlineServicesFixture stub)
{
    [Fact]
    public async Task A_support_checkout_opens_but_stays_unpaid()
    {
        // Only this key is written, so payment verification calls the fixture's server at its
        // premium payment path.
        stub.WriteConfig(new() { ["PremiumPaymentVerifyEndpointUrl"] = stub.BaseUrl + StubServerApp.PremiumPaymentPath });

        var checkout = await OnlineActivationService.CreateSupportCheckoutSessionAsync();
        var verify = await OnlineActivationService.VerifySupportCheckoutSessionAsync(checkout.CheckoutSessionId);

        Assert.True(checkout.IsSuccess);
        Assert.False(verify.IsSuccess);
        Assert.Equal(BillingStub.UnpaidMessage, verify.Message);
    }
}
