// Stand-in for the ELTATOR backend, which is not part of this project and cannot be had.
// It keeps its state in memory and computes every answer from that state and the request.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
ELTATOR.ApiServer.ApiServerApp.Build(args).Run();
