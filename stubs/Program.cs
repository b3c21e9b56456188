// Stand-in server for local runs and tests; see StubServer.cs.
// dotnet run --project stubs -- --urls http://127.0.0.1:5055 --files stubs/files
Ablage.Stubs.StubServer.Create(args).Run();
