/*
 * Holds one named, captioned slot of a container and its ordered child controls; DeepClone and
 * ContentEquals recurse into each control and keep Id, so a clone equals its source.
 */
namespace Telsaren.Studio.Models.WebLayout;

/// <summary>A child slot on a Web container, such as one tab page.</summary>
public sealed class WebControlSlotModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Caption { get; set; } = "";
    public List<WebControlModel> Controls { get; } = [];

    public WebControlSlotModel DeepClone()
    {
        var clone = new WebControlSlotModel { Id = Id, Name = Name, Caption = Caption };
        foreach (var control in Controls)
        {
            clone.Controls.Add(control.DeepClone());
        }

        return clone;
    }

    /// <summary>
    /// Controls are compared pairwise in order after the count check, so reordering them counts as
    /// a difference.
    /// </summary>
    public bool ContentEquals(WebControlSlotModel? other) => other is not null
        && Id == other.Id
        && Name == other.Name
        && Caption == other.Caption
        && Controls.Count == other.Controls.Count
        && Controls.Zip(other.Controls).All(pair => pair.First.ContentEquals(pair.Second));
}
