/*
 * An immutable named property value with record value equality.
 */
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web;

public sealed record WebRenderProperty(
    string Name,
    WebPropertyValue Value);
