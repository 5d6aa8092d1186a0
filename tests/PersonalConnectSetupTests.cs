/*
 * Checks the setup helper's line protocol, both end to end through its exe and directly through
 * ProtocolSchema.Parse. It also checks that SetupSelection and SetupForm refuse an empty field.
 * Each message is one JSON object per line with schemaVersion and type, and replies put
 * schemaVersion first whatever order the input used.
 */
using System;
using System.Text;
using SybeTix.PersonalConnectSetup.Win32;
using Xunit;

public class PersonalConnectSetupTests
{
    private const string Exe = "SybeTix.PersonalConnectSetup.Win32.exe";

    [Fact]
    public void SelfTestPasses()
    {
        string output;
        Assert.Equal(0, ProgramRun.Run(Exe, "--self-test", new byte[0], out output));
    }

    [Fact]
    public void InitReadiesAndShutdownEndsWithZero()
    {
        string output;
        // The exit code is 0 only after a shutdown message, which the helper echoes after its
        // ready line.
        Assert.Equal(0, ProgramRun.Run(Exe, "", Encoding.UTF8.GetBytes("{\"type\":\"init\",\"schemaVersion\":1}\n{\"schemaVersion\":1,\"type\":\"shutdown\"}\n"), out output));
        Assert.Equal("{\"schemaVersion\":1,\"type\":\"ready\"}\n{\"schemaVersion\":1,\"type\":\"shutdown\"}\n", output);
    }

    [Fact]
    public void EndOfInputWithoutShutdownEndsWithOne()
    {
        string output;
        // When input ends with no shutdown, the ready line still comes out but the exit code is 1.
        Assert.Equal(1, ProgramRun.Run(Exe, "", Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"type\":\"init\"}\n"), out output));
        Assert.Equal("{\"schemaVersion\":1,\"type\":\"ready\"}\n", output);
    }

    [Fact]
    public void ParserTakesEachTypeAndRefusesAnythingElse()
    {
        Assert.Equal(CommandKind.Rejected, ProtocolSchema.Parse(Encoding.UTF8.GetBytes("{ \"type\" : \"rejected\" , \"schemaVersion\" : 1 }")));
        Assert.Equal(CommandKind.Accepted, ProtocolSchema.Parse(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"type\":\"accepted\"}")));
        // These are refused in order: a repeated key, an unknown key, schema version 2, an unknown
        // type, a missing type, and an unclosed object.
        string[] refused =
        {
            "{\"schemaVersion\":1,\"type\":\"init\",\"schemaVersion\":1}",
            "{\"schemaVersion\":1,\"type\":\"init\",\"unknown\":1}",
            "{\"schemaVersion\":2,\"type\":\"init\"}",
            "{\"schemaVersion\":1,\"type\":\"submit\"}",
            "{\"schemaVersion\":1}",
            "{\"schemaVersion\":1,\"type\":\"init\"",
        };
        foreach (string line in refused)
        {
            Assert.Throws<ProtocolException>(() => ProtocolSchema.Parse(Encoding.UTF8.GetBytes(line)));
        }
        // Raw bytes that do not read as valid text must be refused as well.
        Assert.Throws<ProtocolException>(() => ProtocolSchema.Parse(new byte[] { 0x7B, 0xC3, 0x28, 0x7D }));
    }

    [Fact]
    public void AnEmptyFieldIsRefusedAndNothingIsSubmitted()
    {
        Assert.Equal("profilePath", Assert.Throws<ArgumentException>(() => SetupSelection.Create("tunnel", "", "key", "client")).ParamName);
        int submissions = 0;
        // The form starts with empty inputs, so TestSubmit must neither call the submit callback
        // nor disable the inputs.
        using (SetupForm form = new SetupForm(selection => submissions += 1, () => { }, true))
        {
            form.TestSubmit();
            Assert.Equal(0, submissions);
            Assert.True(form.TestInputsEnabled);
        }
    }
}
