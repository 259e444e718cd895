/*
 * Runs one script that calls three shared Colour methods and checks that each one reads its own
 * arguments.
 */
namespace Telsaren.StdLib.Tests;

public sealed class ColourSlipTests
{
    [Fact]
    public void SharedColourMethodsReadTheirOwnArguments()
    {
        // A blue of 300 prints as 255. Mixing black with 200,100,50 at 0.5 gives 100,50,25, which
        // is #643219.
        Assert.Equal("10 20 255|#102030|#643219", StdLibProgramme.Output("""
            Var c As Colour = Colour.RGB(10, 20, 300)
            Print(c.Red.ToString("0") + " " + c.Green.ToString("0") + " " + c.Blue.ToString("0") + "|" + Colour.FromHex("#102030").ToHex() + "|" + Colour.Mix(Colour.Black, Colour.RGB(200, 100, 50), 0.5).ToHex())
            """));
    }
}
