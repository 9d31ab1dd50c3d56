/*
 * Available is a const, so every check against it is fixed at compile time.
 */
namespace TelvoBex.Application.Licensing;

public static class DemoMode
{
    public const bool Available = false;
}
