/// <summary>
/// Runs GuardState when the sole argument is "--guard-state" and Run when there are no arguments,
/// then returns 0; any other arguments return 2.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--guard-state") {
            RenvorioFileTransaction.GuardState();
        } else if (args.Length == 0) {
            RenvorioFileTransaction.Run();
        } else {
            return 2;
        }
        return 0;
    }
}
