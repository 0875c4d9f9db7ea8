/*
 * Contract for an authorization flow that a single Run call starts.
 */
namespace OAuth.Core
{
    public interface IOAuth
    {
        void Run();
    }
}
