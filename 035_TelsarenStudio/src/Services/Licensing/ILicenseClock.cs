/*
 * Supplies the current UTC time to licensing through a replaceable interface.
 */
namespace Telsaren.Studio.Services.Licensing;

internal interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}
