/*
 * Exposes the build switch Rendara, which this code always reports as true.
 */
namespace Auth;

public static class BuildFlags
{
    public static bool Rendara => true;
}
