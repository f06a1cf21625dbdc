/*
 * Runs the file preparation program on crafted standard input and checks that bad requests, unsafe
 * roots and guard-state input each end with the expected error code.
 */
using System;
using Xunit;

public class FilePreparationTests {
    /// <summary>
    /// A format 3 write request that each test alters with one Replace, so each case differs from
    /// it in a single field.
    /// </summary>
    private static readonly string Write = @"{""format"":3,""root"":""C:\\R"",""relative"":""a/b.json"",""expected"":null,""sha256"":""" + new string('a', 64) + @""",""operation"":""write"",""temporary_token"":""" + new string('b', 32) + @""",""file_identity"":null,""length"":3,""lock_path"":""C:\\R\\preparations-v1.lock"",""lock_token"":null,""backup"":null}";

    /// <summary>
    /// Errors come back as one JSON line on standard output, while the exit code stays 0.
    /// </summary>
    private static void Expect(string code, string arguments, string input) {
        Tuple<int, string> result = Programs.Run("Renvorio.FilePreparation", arguments, Programs.Folder(), input);
        Assert.Equal(@"{""state"":""error"",""code"":""" + code + @"""}", result.Item2.Trim());
        Assert.Equal(0, result.Item1);
    }

    [Fact]
    public void RunWithoutARequestIsCancelled() {
        Expect("PREPARATION_CANCELLED", "", "");
    }

    [Fact]
    public void RunRefusesMalformedRequests() {
        // Each line breaks one rule: format 2, a missing backup key, an unknown operation, a
        // two-character token, or a recover_lock operation.
        Expect("PREPARATION_INVALID_REQUEST", "", Write.Replace(@"""format"":3", @"""format"":2") + "\n");
        Expect("PREPARATION_INVALID_REQUEST", "", Write.Replace(@",""backup"":null", "") + "\n");
        Expect("PREPARATION_INVALID_REQUEST", "", Write.Replace(@"""write""", @"""move""") + "\n");
        Expect("PREPARATION_INVALID_REQUEST", "", Write.Replace(new string('b', 32), "BB") + "\n");
        Expect("PREPARATION_INVALID_REQUEST", "", Write.Replace(@"""write""", @"""recover_lock""") + "\n");
        // A format given as a string yields a native write failure rather than an invalid-request
        // code.
        Expect("PREPARATION_NATIVE_WRITE_FAILED", "", Write.Replace(@"""format"":3", @"""format"":""3""") + "\n");
    }

    [Fact]
    public void RunRefusesARootThatIsNotAFullDrivePath() {
        Expect("PREPARATION_UNSAFE_PATH", "", Write.Replace(@"""C:\\R""", @"""R""") + "\n");
        Expect("PREPARATION_UNSAFE_PATH", "", Write.Replace(@"""C:\\R""", @"""C:\\R\\..\\S""") + "\n");
    }

    [Fact]
    public void GuardStateRefusesAnotherFormatAndAnUnfinishedInput() {
        Expect("PREPARATION_INVALID_REQUEST", "--guard-state", "{\"format\":2,\"root\":\"C:\\\\R\"}\n");
        // Without the closing newline, the guard state stays unproven even for format 1.
        Expect("PREPARATION_STATE_GUARD_UNPROVEN", "--guard-state", "{\"format\":1,\"root\":\"C:\\\\R\"}");
        Expect("PREPARATION_UNSAFE_PATH", "--guard-state", "{\"format\":1,\"root\":\"R\"}\n");
    }
}
