/*
 * Where a web app is published: this computer or a server.
 */
namespace Telsaren.Studio.Models;

public enum WebPublishDestination
{
    ThisComputer = 0,
    Server = 1,
}
