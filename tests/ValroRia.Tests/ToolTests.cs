/*
 * Exercises ToolViewModel commands, the ToolEngine operations they run, and PasswordGenerator.
 * RunCommand applies the selected operation to Input, writes Output and a status Message, and
 * raises OperationCompleted. When an operation fails, Output is left alone and only Message
 * changes. The engine tests map operation ids to conversions and check the refusal of network
 * operations, unknown ids, DTDs and malformed JSON.
 */
using System.Text.Json;
using System.Xml;
using ValroRia.Application.Tools;
using ValroRia.Core.Tools;

namespace ValroRia.Tests;

public class ToolTests
{
    [Fact]
    public async Task RunCommandFormatsJsonAndReportsTheOperation()
    {
        // No operation is set here, so the run uses the default selection, format.json, as the
        // first assertion shows.
        var tool = new ToolViewModel { Input = """{"имя":[1,2]}""" };
        ToolOperation? completed = null;
        tool.OperationCompleted += operation => completed = operation;

        await tool.RunCommand.ExecuteAsync(null);

        Assert.Equal("format.json", tool.SelectedOperation.Id);
        // The JSON is indented by two spaces, and the non-ASCII key is kept as is rather than
        // escaped.
        Assert.Equal("{\n  \"имя\": [\n    1,\n    2\n  ]\n}", tool.Output.ReplaceLineEndings("\n"));
        Assert.Equal("Готово.", tool.Message);
        Assert.Same(tool.SelectedOperation, completed);
    }

    [Fact]
    public async Task InvalidJsonBecomesAMessageAndKeepsTheOutput()
    {
        // A parse error leaves the earlier Output in place and sets Message to something other
        // than the success text.
        var tool = new ToolViewModel { Input = "{oops", Output = "earlier" };

        await tool.RunCommand.ExecuteAsync(null);

        Assert.Equal("earlier", tool.Output);
        Assert.NotEmpty(tool.Message);
        Assert.NotEqual("Готово.", tool.Message);
    }

    [Fact]
    public void ClearEmptiesTheFieldsAndSwapExchangesThem()
    {
        var tool = new ToolViewModel { Input = "in", Output = "out", Message = "m" };
        // Swap exchanges Input and Output, and Clear then empties all three fields, including
        // Message.
        tool.SwapCommand.Execute(null);
        Assert.Equal(("out", "in"), (tool.Input, tool.Output));
        tool.ClearCommand.Execute(null);
        Assert.Equal(("", "", ""), (tool.Input, tool.Output, tool.Message));
    }

    /// <summary>
    /// Base64 encodes the UTF-8 bytes, and decoding trims the surrounding whitespace. For
    /// text.regex the first line is the pattern and the rest is the text; each match shows its
    /// index in that text, so "12" is at 3 and "345" at 9 in "ab 12 cd 345".
    /// </summary>
    [Theory]
    [InlineData("encode.base64", "Привет", "0J/RgNC40LLQtdGC")]
    [InlineData("decode.base64", " 0J/RgNC40LLQtdGC\n", "Привет")]
    [InlineData("encode.url", "a b&c", "a%20b%26c")]
    [InlineData("decode.url", "a%20b%26c", "a b&c")]
    [InlineData("format.xml", "<a><b>1</b></a>", "<a>\n  <b>1</b>\n</a>")]
    [InlineData("text.regex", "\\d+\nab 12 cd 345", "Совпадений: 2\n1. [3] 12\n2. [9] 345")]
    public void LocalOperationsConvertTheInput(string operation, string input, string expected) =>
        Assert.Equal(expected, ToolEngine.Execute(operation, input, default).ReplaceLineEndings("\n"));

    [Fact]
    public void EngineRefusesNetworkAndUnknownOperationsAndDtds()
    {
        // Network operations cannot run through the synchronous Execute and throw
        // ArgumentException. Exactly three operations are marked as network, in this order.
        Assert.All(ToolEngine.Operations.Where(operation => operation.IsNetwork), operation =>
            Assert.Throws<ArgumentException>(() => ToolEngine.Execute(operation.Id, "example.com", default)));
        Assert.Equal(["recon.dns", "security.tls-certificate", "security.http-headers"], ToolEngine.Operations.Where(o => o.IsNetwork).Select(o => o.Id));
        Assert.Throws<ArgumentException>(() => ToolEngine.Execute("unknown", "", default));
        // A document with a DTD throws XmlException, so the entity is never expanded. Malformed
        // JSON throws JsonException or a subtype of it.
        Assert.Throws<XmlException>(() => ToolEngine.Execute("format.xml", "<!DOCTYPE a [<!ENTITY x \"y\">]><a>&x;</a>", default));
        Assert.ThrowsAny<JsonException>(() => ToolEngine.Execute("format.json", "[1,", default));
    }

    [Fact]
    public async Task RunawayRegexEndsInATimeoutMessage()
    {
        // A nested quantifier applied to 40 "a" characters followed by "!" forces heavy
        // backtracking. The run must end with a non-success message instead of hanging.
        var tool = new ToolViewModel { SelectedOperation = ToolEngine.Operations.Single(o => o.Id == "text.regex"), Input = "(a+)+$\n" + new string('a', 40) + "!" };
        await tool.RunCommand.ExecuteAsync(null);
        Assert.NotEmpty(tool.Message);
        Assert.NotEqual("Готово.", tool.Message);
    }

    [Fact]
    public void GeneratorHonoursClassesCountAndAmbiguity()
    {
        // Length 12 and count 50, with the flags chosen here, must yield only uppercase letters
        // and digits, with at least one of each and none of I, O, 0 or 1.
        var passwords = PasswordGenerator.Generate(new PasswordOptions(12, 50, true, false, true, false, true));
        Assert.Equal(50, passwords.Count);
        Assert.All(passwords, password =>
        {
            Assert.Equal(12, password.Length);
            Assert.Contains(password, char.IsAsciiLetterUpper);
            Assert.Contains(password, char.IsAsciiDigit);
            Assert.All(password, c => Assert.True(char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)));
            Assert.DoesNotContain(password, c => "IO01".Contains(c));
        });
    }

    /// <summary>
    /// The refused cases are length 7 or 257, count 0 or 101, or every class flag off. The last
    /// case has a valid length and count, so the class check alone makes it throw.
    /// </summary>
    [Theory]
    [InlineData(7, 1, true)]
    [InlineData(257, 1, true)]
    [InlineData(8, 0, true)]
    [InlineData(8, 101, true)]
    [InlineData(8, 1, false)]
    public void GeneratorRefusesBadOptions(int length, int count, bool anyClass) =>
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordOptions(length, count, anyClass, anyClass, false, false, false)));
}
