/*
 * Holds an F# mailbox agent that takes LoadParameterMsgsV5 messages and is started once, when the
 * class is first used, plus a shared counter.
 */
#nullable disable
using        System.Diagnostics;

namespace        Addon.Common.Startup
{
  internal static class UtilitiesV5
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5> loadParameterAgent;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int initCounter;

    static UtilitiesV5()
    {
      // Start builds and runs the agent at once; null means no cancellation token.
      loadParameterAgent = Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5>.Start(new Addon.Common.UtilitiesV5.eb(), null);
    }
  }
}
