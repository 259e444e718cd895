/*
 * Checks Decimal, Currency and Duration arithmetic by printing formatted results from short
 * calculations. It also checks their division-by-zero errors and how a picture request fails.
 * Every test runs a script through StdLibProgramme.Output and compares the joined text. Where
 * several Print calls are used, the newlines between them are removed before the comparison.
 */
namespace Telsaren.StdLib.Tests;

/// <summary>
/// Decimal, Currency and Duration values made with New and combined with operators, and a QR code
/// or barcode Picture asked for where the host has no Picture class (a command-line app).
/// </summary>
public sealed class DecimalCurrencyDurationTests
{
    /// <summary>
    /// 12.5 × 3 − 2.25 is 35.25. A fifth of that is 7.05, giving a total of 42.30. Divided by 4
    /// that is 10.575, printed as 10.58, and 42.30 / 35.25 is 1.2. One third shows 28 decimal
    /// places, three thirds fall just under 1, and 10 Mod 3 is 1.
    /// </summary>
    [Fact]
    public void ABillWithDecimalAndCurrencyValuesPrintsItsFigures()
        => Assert.Equal("35.25|7.05|42.30|10.58|1.2|True|True|-42.30|0.3333333333333333333333333333|True|1", StdLibProgramme.Output("""
            Var unitPrice As New Currency(12.5)
            Var net As Currency = unitPrice * 3 - New Currency(2.25)
            Var taxRate As Decimal = New Decimal(20) / 100
            Var tax As Currency = (New Decimal(net) * taxRate).ToCurrency()
            Var total As Currency = net + tax
            Var third As Decimal = New Decimal(1) / 3
            Print(net.ToString("0.00") + "|" + tax.ToString("0.00") + "|" + total.ToString("0.00") + "|" + (total / 4).ToString("0.00") + "|")
            Print((total / net).ToString("0.##") + "|" + If(total > net And net >= net, "True", "False") + "|" + If(tax < net And total <> net, "True", "False") + "|")
            Print((-total).ToString("0.00") + "|" + third.ToString() + "|" + If(third * 3 < 1 And New Decimal(1) = 1, "True", "False") + "|" + (New Decimal(10) Mod 3).ToString())
            """).Replace("\n", ""));

    /// <summary>
    /// 90 minutes + 45 s + 30 s is 01:31:15. Doubled it is 03:02:30 and halved it is 00:45:37.5. 45
    /// s − 90 minutes is −01:29:15, and 5400 s / 45 s is 120.
    /// </summary>
    [Fact]
    public void ADurationSumPrintsItsTotal()
        => Assert.Equal("01:31:15 03:02:30 00:45:37.5000000 -01:29:15 120 True", StdLibProgramme.Output("""
            Var meeting As Duration = Duration.FromMinutes(90)
            Var pause As Duration = Duration.FromSeconds(45)
            Var total As Duration = meeting + pause + Duration.FromSeconds(30)
            Print(total.ToString() + " " + (total * 2).ToString() + " " + (total / 2).ToString() + " " + (pause - meeting).ToString() + " " + (meeting / pause).ToString("0") + " " + If(-pause < pause, "True", "False"))
            """));

    /// <summary>
    /// Each type throws a DivisionByZeroException with its own message, and the divisor is an
    /// Integer variable that holds zero.
    /// </summary>
    [Fact]
    public void DivisionByZeroOfEachValueTypeIsACatchableError()
        => Assert.Equal("Division by zero.|Currency division by zero.|Duration division by zero is not allowed.", StdLibProgramme.Output("""
            Var zero As Integer = 0
            Try
              Var d As Decimal = New Decimal(1) / zero
            Catch e As DivisionByZeroException
              Print(e.Message + "|")
            End Try
            Try
              Var c As Currency = New Currency(1) / zero
            Catch e As DivisionByZeroException
              Print(e.Message + "|")
            End Try
            Try
              Var t As Duration = Duration.FromSeconds(1) / zero
            Catch e As DivisionByZeroException
              Print(e.Message)
            End Try
            """).Replace("\n", ""));

    /// <summary>
    /// Both ToPicture calls have to fail for the count to reach 2. Only the second message is kept,
    /// and it points to ToMemoryBlock instead.
    /// </summary>
    [Fact]
    public void AQRCodeOrBarcodePictureIsACatchableErrorInACommandLineApp()
        => Assert.Equal("2|This application has no Picture class; ToMemoryBlock gives the image as PNG bytes.", StdLibProgramme.Output("""
            Var failures As Integer = 0
            Var message As String = ""
            Try
              Var code As Picture = QRCode.ToPicture("https://telsaren.example/bill/42")
            Catch e As RuntimeException
              failures = failures + 1
            End Try
            Try
              Var bars As Picture = Barcode.ToPicture("BILL42", BarcodeFormat.Code128)
            Catch e As RuntimeException
              failures = failures + 1
              message = e.Message
            End Try
            Print(failures.ToString("0") + "|" + message)
            """));
}
