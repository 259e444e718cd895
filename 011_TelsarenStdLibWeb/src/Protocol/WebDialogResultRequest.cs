/*
 * Client message that pairs a dialog id with a button string.
 */
namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebDialogResultRequest(
    string DialogId,
    string Button) : WebClientMessage;
