/*
 * Outcomes of dispatching a client event to the runtime.
 */
namespace Telsaren.StdLib.Web;

public enum WebDispatchStatus
{
    Applied,
    StalePage,
    UnknownControl,
    InvalidEvent,
    InvalidSequence,
    RuntimeError,
    Cancelled
}
