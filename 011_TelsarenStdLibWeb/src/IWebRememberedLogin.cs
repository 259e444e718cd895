/*
 * Adds sign-out, identity replacement and a boolean-returning send transport to the login context.
 */
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public interface IWebRememberedLogin : IWebRememberedLoginContext
{
    void SignOut();
    void IdentityReplaced();
    void SetTransport(Func<string, bool> sendExchange);
}
