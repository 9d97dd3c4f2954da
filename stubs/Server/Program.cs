// Stand-in for the data server the app and the client library talk to (see DataServer).
// dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--version 2.14] [--jsonapi false] [--data file] [--sites N]
Server.DataServer.Build(args).Run();
