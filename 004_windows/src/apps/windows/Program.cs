/// <summary>
/// Passes a single argument to NetworkPreparationBroker.Run and returns its result; any other
/// argument count returns 2.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        return args.Length == 1 ? NetworkPreparationBroker.Run(args[0]) : 2;
    }
}
