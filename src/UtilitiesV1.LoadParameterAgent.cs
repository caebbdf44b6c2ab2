using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    /// <summary>
    /// Miscellaneous application utilities
    /// </summary>
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// A trivial message-pump to maintain mutable data for the caller
        /// </summary>
        /// <param name="inbox"></param>
        /// <returns></returns>
        internal static Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> LoadParametersMsgPump(Microsoft.FSharp.Control.FSharpMailboxProcessor<UtilitiesV1.LoadParameterMsgs> inbox)
        {
            // no load-parameters are stored until the first Load message
            return LoadParametersLoop<Microsoft.FSharp.Core.Unit>(inbox, null);
        }

        /// <summary>
        /// Wait for the next message, replying with or replacing the stored load-parameters
        /// </summary>
        /// <param name="inbox"></param>
        /// <param name="parameters">the single instance of load-parameters</param>
        /// <returns></returns>
        private static Microsoft.FSharp.Control.FSharpAsync<T> LoadParametersLoop<T>(Microsoft.FSharp.Control.FSharpMailboxProcessor<UtilitiesV1.LoadParameterMsgs> inbox,
                                                                                    FSharpOption<AddOn.Interfaces.V1.LoadParametersV1> parameters)
        {
            // Delay defers the Receive until the mailbox runs this step. Each handled message
            // returns a fresh loop carrying the new state, so the stored parameters live only in
            // this argument and messages are handled one at a time.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<T>>.FromConverter(unit =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null),
                FSharpFunc<UtilitiesV1.LoadParameterMsgs, Microsoft.FSharp.Control.FSharpAsync<T>>.FromConverter(
                 msg =>
                  {
                      // Any message that is not GetAdapters is cast to Load below, so these are
                      // the only two kinds the loop accepts.
                      var gaMsg = msg as UtilitiesV1.LoadParameterMsgs.GetAdapters;
                      // Before the first Load this replies with None, which C# sees as null.
                      if (gaMsg != null)
                      {
                          (gaMsg).item.Reply(parameters);
                          // A read leaves the stored parameters unchanged.
                          return LoadParametersLoop<T>(inbox, parameters);
                      } else
                      {
                          AddOn.Interfaces.V1.LoadParametersV1 newParams = ((UtilitiesV1.LoadParameterMsgs.Load)msg).item;
                          // The latest Load always replaces the earlier one. A null item is still
                          // wrapped as Some(null), which differs from None.
                          return LoadParametersLoop<T>(inbox, FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>.Some(newParams));
                      }
                  }))));
        }

        /// <summary>
        /// Turn a key-value pair into a string
        /// </summary>
        /// <param name="kvp"></param>
        /// <returns></returns>
        private static string PrintKVP(System.Collections.Generic.KeyValuePair<string, string> kvp)
        {
            // Key and value are written as they are, with no escaping, for example "mode: fast".
            return string.Format("{0}: {1}", kvp.Key, kvp.Value);
        }
        /// <summary>
        /// Semi-colon separate the mapping entries
        /// </summary>
        /// <param name="meta"></param>
        /// <returns></returns>
        private static string StringifyMap(Microsoft.FSharp.Collections.FSharpMap<string, string> meta)
        {
            // An F# map enumerates in key order, so {b→2, a→1} gives "a: 1;b: 2", with no trailing
            // semicolon. An empty map gives an empty string.
            return string.Join(";",
                                Microsoft.FSharp.Collections.SeqModule.Map<System.Collections.Generic.KeyValuePair<string, string>, string>(
                                    FSharpFunc<System.Collections.Generic.KeyValuePair<string, string>, string>.FromConverter(PrintKVP), meta));
        }

        /// <summary>
        /// Message types for accessing the message pump
        /// </summary>
        public abstract partial class LoadParameterMsgs : IEquatable<LoadParameterMsgs>,
                                                          System.Collections.IStructuralEquatable
        {
            /// <summary>
            /// Load the new parameters
            /// </summary>
            /// <remarks>See LoadParametersV1 type</remarks>
            public class Load : LoadParameterMsgs
            {
                internal readonly AddOn.Interfaces.V1.LoadParametersV1 item;

                internal Load(AddOn.Interfaces.V1.LoadParametersV1 item)
                {
                    this.item = item;
                }

                public AddOn.Interfaces.V1.LoadParametersV1 Item
                {
                    get
                    {
                        return this.item;
                    }
                }
            }

            /// <summary>
            /// Retrieve the existing 
            /// </summary>
            /// <remarks>See LoadParametersV1 type</remarks>
            public class GetAdapters : LoadParameterMsgs
            {
                internal readonly
                    Microsoft.FSharp.Control.FSharpAsyncReplyChannel
                        <Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> item;

                /// <summary>
                /// The loop replies on this channel exactly once for each GetAdapters message it
                /// receives.
                /// </summary>
                internal GetAdapters(Microsoft.FSharp.Control.FSharpAsyncReplyChannel
                        <Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> item)
                {
                    this.item = item;
                }

                public
                    Microsoft.FSharp.Control.FSharpAsyncReplyChannel
                        <Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> Item
                {
                    get
                    {
                        return this.item;
                    }
                }
            }
        }
    }
}
