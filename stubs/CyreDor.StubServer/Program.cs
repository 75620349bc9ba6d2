// Stands in for the three online servers behind CyreDor, which cannot be reached here:
// the activation/licence server and licence admin backend (LicenceServerStub.cs), the billing
// server for payment proofs and PayMongo premium checkout (BillingStub.cs) and the sync server
// (SyncServerStub.cs). It listens on 127.0.0.1 only: the address comes from "Urls" in
// appsettings.json or from --urls on the command line.
using CyreDor.StubServer;

var app = StubServerApp.Build(args);
app.Run();
