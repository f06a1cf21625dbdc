/*
 * Holds a worker's pipe name, operation, parent process id and creation time, and formats them as
 * a command line with invariant-culture numbers.
 */
using System;
using System.Globalization;

internal sealed class NetworkPreparationWorkerStart
{
    public string pipe;
    public string operation;
    public int parent;
    public long created;

    internal string Arguments
    {
        get { return String.Format(CultureInfo.InvariantCulture, "--worker {0} {1} {2} {3}", pipe, operation, parent, created); }
    }
}
