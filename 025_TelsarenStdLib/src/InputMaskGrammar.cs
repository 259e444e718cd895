using System.ComponentModel;
using System.Text;

namespace Telsaren.StdLib;

/// <summary>
/// TextField.InputMask templates, in the grammar of .NET's MaskedTextProvider (the one Avalonia's
/// MaskedTextBox uses): 0 9 # L ? &amp; C A a are input slots, \x is the literal x, &lt; &gt; |
/// shift case and take no slot, and every other character is a literal slot.
/// </summary>
public static class InputMaskGrammar
{
    /// <summary>One position of the template: an input slot (its mask character) or a literal.</summary>
    public sealed record MaskSlot(char Character, bool IsInput);

    private const string InputCharacters = "09#L?&CAa";

    /// <summary>The slots of a mask; an invalid mask throws ArgumentException.</summary>
    public static IReadOnlyList<MaskSlot> Parse(string mask)
    {
        // The provider validates the whole template (a trailing escape, for one, is refused).
        _ = new MaskedTextProvider(mask);
        var slots = new List<MaskSlot>(mask.Length);
        for (var i = 0; i < mask.Length; i++)
        {
            var c = mask[i];
            if (c == '\\' && i + 1 < mask.Length)
                slots.Add(new MaskSlot(mask[++i], IsInput: false));
            else if (c is '<' or '>' or '|')
                continue;
            else
                slots.Add(new MaskSlot(c, InputCharacters.Contains(c)));
        }

        return slots;
    }

    /// <summary>
    /// Lays typed text into the mask: each input slot takes the next character that fits it,
    /// literals are written between, and the result stops where the text runs out.
    /// </summary>
    public static string FitText(IReadOnlyList<MaskSlot> slots, string text)
    {
        var result = new StringBuilder(slots.Count);
        var next = 0;
        foreach (var slot in slots)
        {
            if (!slot.IsInput)
            {
                if (next >= text.Length) break;
                result.Append(slot.Character);
                if (text[next] == slot.Character) next++;
                continue;
            }

            while (next < text.Length && !Fits(slot.Character, text[next])) next++;
            if (next >= text.Length) break;
            result.Append(text[next++]);
        }

        return result.ToString();
    }

    private static bool Fits(char maskCharacter, char c) => maskCharacter switch
    {
        '0' or '9' => char.IsDigit(c),
        '#' => char.IsDigit(c) || c is ' ' or '+' or '-',
        'L' or '?' => char.IsLetter(c),
        'A' or 'a' => char.IsLetterOrDigit(c),
        _ => true
    };
}
