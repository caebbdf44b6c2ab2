/*
 * Holds a single mailbox processor, started once by the static constructor before the class is
 * first used, that runs the LoadParametersMsgPump loop from Addon.Common.UtilitiesV1 so every
 * caller shares one parameter state.
 */
namespace Addon.Common.Startup
{
    using Addon.Common;
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;

    internal static class UtilitiesV1
    {

        internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV1.LoadParameterMsgs> parameterState;

        static UtilitiesV1()
        {
            parameterState = FSharpMailboxProcessor<Addon.Common.UtilitiesV1.LoadParameterMsgs>.Start(FSharpFunc<FSharpMailboxProcessor<Addon.Common.UtilitiesV1.LoadParameterMsgs>, FSharpAsync<Unit>>.FromConverter(Addon.Common.UtilitiesV1.LoadParametersMsgPump), null);
        }
    }
}
