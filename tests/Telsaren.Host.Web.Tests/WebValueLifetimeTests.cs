using Telsaren.StdLib.Web.TagField;
using Telsaren.VM;

namespace Telsaren.Host.Web.Tests;

/// <summary>
/// What the web library holds for a script and when it lets go: a tag field's tag values.
/// </summary>
public sealed class WebValueLifetimeTests
{
    [Fact]
    public void DisposingATagFieldReleasesTheValuesItsTagsHold()
    {
        var released = new List<Value>();
        var data = new WebTagFieldData(_ => { }, released.Add);
        data.SetTagData(data.Add("a"), Value.Int(7));

        data.Dispose();

        Assert.Contains(Value.Int(7), released);
    }
}
