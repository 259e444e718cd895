namespace Telsaren.StdLib.Tests;

// The VM's fault (030): an Object member called on a value that is no instance.
public sealed class ObjectMemberSlipTests
{
    [Fact]
    public void ObjectMembersRunOnAValueThatIsNoInstance()
    {
        Assert.Equal("42 Integer True", StdLibProgramme.Output("""
            Var count As Integer = 42
            Var boxed As Object = count
            Print(boxed.ToString() + " " + count.GetType() + " " + If(count.Equals(42), "True", "False"))
            """));
    }
}
