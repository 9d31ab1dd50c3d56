// Stand-in for the vendor cloud: start with `dotnet run --project stubs/Cloud` (listens on its Urls setting).
CloudStub.CloudApp.Build(args).Run();
