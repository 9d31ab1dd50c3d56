// Stand-in for the ATK fiscal server: start with `dotnet run --project stubs/AtkServer` (listens on its Urls setting).
AtkStub.AtkServerApp.Build(args).Run();
