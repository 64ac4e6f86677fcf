// Stands in for the TalroVia server: starts the in-memory stand-in (see BackendStub).
TalroVia.Stubs.Backend.BackendStub.Build(args).Run();
