// Stand-in for the ATK fiscal server: start with `dotnet run --project stubs/AtkServer` (listens on its Urls setting).
namespace AtkStub;

public static class Program
{
    public static void Main(string[] args) => AtkServerApp.Build(args).Run();
}
