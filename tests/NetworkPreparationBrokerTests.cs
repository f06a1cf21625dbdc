/*
 * Starts the network preparation broker with standard input left open and expects no output, exit
 * code 2 for bad arguments and 1 when a worker never connects.
 */
using System;
using Xunit;

public class NetworkPreparationBrokerTests {
    private static void Expect(int code, string arguments) {
        Tuple<int, string> result = Programs.Run("NetworkPreparationBroker", arguments, Programs.Folder(), null);
        Assert.Equal("", result.Item2);
        Assert.Equal(code, result.Item1);
    }

    [Fact]
    public void InvalidOperationOrArgumentsGetTwo() {
        Expect(2, "\"renvorio network\"");
        Expect(2, "");
        Expect(2, "--worker renvorio-network-a1 a1 1 1");
    }

    [Fact]
    public void WorkerThatDoesNotConnectEndsTheBroker() {
        Expect(1, "6f1c2d3e4b5a69788796a5b4c3d2e1f0");
    }
}
