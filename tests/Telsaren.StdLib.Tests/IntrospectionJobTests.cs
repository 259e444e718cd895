/*
 * Checks through script output that type introspection finds and calls a script class's method,
 * and that an LLM message keeps its role and text.
 */
namespace Telsaren.StdLib.Tests;

public class IntrospectionJobTests
{
    [Fact]
    public void TypeInfoFindsAndInvokesAClassMethod()
    {
        // Invoke takes the target object first and then the method's arguments. Parameters has one
        // entry, and its Name is name.
        Assert.Equal("Greeter\nTrue\nHello, Ann\n1\nname", StdLibProgramme.Output("""
            Class Greeter
              Function Greet(name As String) As String
                Return "Hello, " + name
              End Function
            End Class
            Var g As New Greeter
            Var t As TypeInfo = TypeOf(g)
            Var m As MethodInfo = t.Method("Greet")
            Print(t.Name)
            Print(HasMethod(g, "Greet"))
            Print(m.Invoke(g, "Ann"))
            Print(m.Parameters.Count)
            Print(m.Parameters[0].Name)
            """));
    }

    [Fact]
    public void ALLMMessageCarriesItsRoleAndText()
    {
        // LLMMessage.User sets the role as well as the text, so the comparison prints True.
        Assert.Equal("Hi there\nTrue", StdLibProgramme.Output("""
            Var m As LLMMessage = LLMMessage.User("Hi there")
            Print(m.Text)
            Print(m.Role = LLMMessageRole.User)
            """));
    }
}
