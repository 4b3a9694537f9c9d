// Stand-in for the Quaberia Insights cloud (see CloudApp.cs): `dotnet run --project stubs/cloud`.
await Quaberia.Cloud.Stub.CloudApp.Create(args).RunAsync();
