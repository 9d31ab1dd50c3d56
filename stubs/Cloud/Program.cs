// Stand-in for the vendor cloud: start with `dotnet run --project stubs/Cloud` (listens on its Urls setting).
namespace CloudStub;

public static class Program
{
    public static void Main(string[] args) => CloudApp.Build(args).Run();
}
