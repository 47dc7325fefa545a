// Starts the service stand-in; bind it with --urls http://127.0.0.1:PORT
Stubs.ServiceStandIn.Create(args).Run();
