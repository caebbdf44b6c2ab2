/*
 * Holds the message type and mailbox loop for an agent that keeps the most recent load parameters
 * and answers queries about them, along with small curried closures for string formatting, adapter
 * notification and logging. A Load message replaces the agent's stored parameters, and a
 * GetAdapters message carries a reply channel that receives the current stored value, which is
 * None until the first Load arrives. The agent body starts the loop with no parameters and binds
 * each receive to ParameterMessageHandler. Every handled message hands the mailbox and the
 * resulting state back to ProcessParameterMessages, so messages are processed strictly one after
 * another. The remaining classes turn two- and three-argument functions into curried F# function
 * values and forward adapter and logger calls, returning null as the .NET value of F# unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        public abstract partial class LoadParameterMsgsV4 : global::System.IEquatable<LoadParameterMsgsV4>, global::System.Collections.IStructuralEquatable
        {
            /// <summary>
            /// Typed equality requires the same runtime case. Load compares its parameters with
            /// their own Equals, and GetAdapters compares reply channels with F# generic equality.
            /// A null argument yields false, and a Load never equals a GetAdapters.
            /// </summary>
            public bool Equals(LoadParameterMsgsV4 obj)
            {
                // The runtime type check runs before either cast, so casting obj to this
                // instance's case cannot throw. For example, comparing a Load with a GetAdapters
                // stops at the type check and returns false without touching either item.
                return this == null
                    ? obj == null
                    : obj != null && (!(this.GetType() == obj.GetType())
                        ? false
                        : this is Load
                            ? ((Load)this).item.Equals(((Load)obj).item)
                            : global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare
                                .GenericEqualityERIntrinsic(((GetAdapters)this).item, ((GetAdapters)obj).item));
            }

            /// <summary>
            /// Object equality goes through the typed overload above. Any argument that is not a
            /// LoadParameterMsgsV4, including null, gives false. The override is sealed, so neither
            /// case can change how equality works.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                // The as cast yields null for a foreign type instead of throwing, and the null
                // check on the next line then returns false.
                var LoadParameterMsgsV4 = obj as LoadParameterMsgsV4;
                return LoadParameterMsgsV4 != null && Equals(LoadParameterMsgsV4);
            }

            /// <summary>
            /// Union case carrying a new set of load parameters, which the handler stores as the
            /// agent's state. The debugger attributes show the proxy's Item rather than the raw
            /// hidden field.
            /// </summary>
            [global::System.Serializable]
            [global::System.Runtime.CompilerServices.SpecialName]
            [global::System.Diagnostics.DebuggerTypeProxy(typeof(LoadProxy))]
            [global::System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class Load : LoadParameterMsgsV4
            {
                /// <summary>
                /// Readonly, so a message's payload is fixed once the message is built. It is
                /// hidden from the debugger because the proxy and the Item property expose the same
                /// value.
                /// </summary>
                [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly LoadParametersV4 item;
                /// <summary>
                /// Internal constructor, so code outside this assembly cannot build the case
                /// directly.
                /// </summary>
                [global::System.Diagnostics.DebuggerNonUserCode]
                internal Load(LoadParametersV4 item)
                {
                    this.item = item;
                }

                /// <summary>
                /// The mapping attribute marks this property as field 0 of union case 0, which is
                /// Load.
                /// </summary>
                [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public LoadParametersV4 Item
                {
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    get { return item; }
                }
            }

            /// <summary>
            /// Union case for a query. It carries the reply channel on which the agent answers with
            /// its current parameters, which is None if no Load has been handled yet.
            /// </summary>
            [global::System.Serializable]
            [global::System.Runtime.CompilerServices.SpecialName]
            [global::System.Diagnostics.DebuggerTypeProxy(typeof(GetAdaptersProxy))]
            [global::System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class GetAdapters : LoadParameterMsgsV4
            {
                /// <summary>
                /// Reply channel that the handler calls Reply on exactly once, while handling this
                /// message.
                /// </summary>
                [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item;
                [global::System.Diagnostics.DebuggerNonUserCode]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item)
                {
                    this.item = item;
                }

                /// <summary>
                /// The mapping attribute marks this property as field 0 of union case 1, which is
                /// GetAdapters.
                /// </summary>
                [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item
                {
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    get { return item; }
                }
            }

            /// <summary>
            /// Debugger view for a Load message that exposes only its parameters through Item.
            /// </summary>
            [global::System.Runtime.CompilerServices.SpecialName]
            internal class LoadProxy
            {
                /// <summary>
                /// Hidden so the debugger window lists Item rather than the wrapped message.
                /// </summary>
                [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
                internal LoadParameterMsgsV4.Load _obj;

                [global::System.Diagnostics.DebuggerNonUserCode]
                public LoadProxy(LoadParameterMsgsV4.Load obj)
                {
                    _obj = obj;
                }

                [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public LoadParametersV4 Item
                {
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    get { return _obj.item; }
                }
            }

            /// <summary>
            /// Debugger view for a GetAdapters message that exposes only its reply channel through
            /// Item.
            /// </summary>
            [global::System.Runtime.CompilerServices.SpecialName]
            internal class GetAdaptersProxy
            {
                [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
                internal LoadParameterMsgsV4.GetAdapters _obj;

                [global::System.Diagnostics.DebuggerNonUserCode]
                public GetAdaptersProxy(LoadParameterMsgsV4.GetAdapters obj)
                {
                    _obj = obj;
                }

                [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item
                {
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    get { return _obj.item; }
                }
            }
        }
        
        /// <summary>
        /// Agent body that the mailbox processor invokes with its own inbox when it starts.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ParameterAgentBody : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV4>, FSharpAsync<Unit>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ParameterAgentBody()
            {
            }

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox)
            {
                // null is the .NET form of F# None, so the agent starts with no parameters and
                // queries made before the first Load receive None.
                return ProcessParameterMessages<Unit>(inbox, null);
            }
        }

        /// <summary>
        /// Continuation for one received message. It chooses the next state and re-enters the loop
        /// with the same inbox.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ParameterMessageHandler<TResult> : FSharpFunc<LoadParameterMsgsV4, FSharpAsync<TResult>>
        {
            /// <summary>
            /// Mailbox that the next receive reads from. It is passed unchanged into every later
            /// step.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
            /// <summary>
            /// State at the time of the receive, where null means no Load has been handled yet.
            /// </summary>
            public FSharpOption<LoadParametersV4> parameters;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ParameterMessageHandler(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV4 _arg1)
            {
                // The union has only two cases, so any message that is not GetAdapters is treated
                // as Load and cast in the else branch.
                if (_arg1 is LoadParameterMsgsV4.GetAdapters)
                {
                    var getAdapters = (LoadParameterMsgsV4.GetAdapters)_arg1;
                    var rc = getAdapters.item;
                    // The reply carries whatever state is current: Some with the most recent
                    // Load's parameters, or None if none has arrived. The state itself is left
                    // unchanged.
                    rc.Reply(parameters);

                    // The same mailbox and the current parameters go back to
                    // ProcessParameterMessages, so the agent keeps handling messages one at a time
                    // with state carried from call to call.
                    return ProcessParameterMessages<TResult>(inbox, parameters);
                }
                else
                {
                    // A Load replaces the state outright, and earlier parameters are dropped
                    // rather than merged. For example, after Load A, Load B and then GetAdapters,
                    // the reply is Some B.
                    var load = (LoadParameterMsgsV4.Load)_arg1;
                    var p = load.item;

                    return ProcessParameterMessages<TResult>(inbox, FSharpOption<LoadParametersV4>.Some(p));
                }
            }
        }

        /// <summary>
        /// One loop step, which waits for the next message and binds it to a handler carrying the
        /// current state.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ParameterReceiveLoop<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            /// <summary>
            /// Mailbox captured so that the handler built in Invoke can recurse on it.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
            /// <summary>
            /// Current state that is forwarded into the handler unchanged.
            /// </summary>
            public FSharpOption<LoadParametersV4> parameters;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ParameterReceiveLoop(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(Unit unitVar)
            {
                // Receive(null) passes None as the timeout, so the wait has no time limit. Bind
                // then gives the received message to a fresh handler holding this same inbox and
                // state.
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV4, TResult>(
                    inbox.Receive(null), new ParameterMessageHandler<TResult>(inbox, parameters));
            }
        }
        
        /// <summary>
        /// Second stage of the curried formatter used by FormatKeyValuePair. It applies the value
        /// to a function that already holds the key.
        /// </summary>
        [global::System.Serializable]
        internal sealed class KeyValueFormatValue : FSharpFunc<string, string>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal KeyValueFormatValue(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                // Returns the finished formatted string.
                return clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// First stage of the curried formatter. It applies the key to the printf-style function
        /// and wraps the partial result so the value can be supplied next.
        /// </summary>
        [global::System.Serializable]
        internal sealed class KeyValueFormatKey : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal KeyValueFormatKey(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo1 = this.clo1.Invoke(arg10);
                // Wrapping the partial result keeps the key-then-value order explicit.
                return new KeyValueFormatValue(clo1);
            }
        }

        [global::System.Serializable]
        internal sealed class FormatKeyValuePair : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FormatKeyValuePair()
            {
            }

            /// <summary>
            /// Formats a pair as the key, a colon, a space and then the value. For example, key
            /// "env" with value "prod" gives "env: prod".
            /// </summary>
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format has two %s placeholders, so the formatter is a curried function
                // taking two strings. It is built anew on every call.
                var format = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast supplies both arguments in one call. The key goes through
                // KeyValueFormatKey and the value through the KeyValueFormatValue it returns.
                return FSharpFunc<string, string>.InvokeFast<string>(new KeyValueFormatKey(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Last stage of a two-argument curried chain. It passes the final string to a function
        /// that already holds the first string.
        /// </summary>
        [global::System.Serializable]
        internal sealed class TwoArgFormatSecond : FSharpFunc<string, string>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal TwoArgFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// First stage of a two-argument chain. It applies the first string and wraps the partial
        /// result in TwoArgFormatSecond.
        /// </summary>
        [global::System.Serializable]
        internal sealed class TwoArgFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal TwoArgFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo1 = this.clo1.Invoke(arg10);
                return new TwoArgFormatSecond(clo1);
            }
        }

        /// <summary>
        /// Last stage of a three-argument chain. It applies the third string and returns the final
        /// result.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ThreeArgFormatThird : FSharpFunc<string, string>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ThreeArgFormatThird(FSharpFunc<string, string> clo3)
            {
                this.clo3 = clo3;
            }

            public override string Invoke(string arg30)
            {
                return this.clo3.Invoke(arg30);
            }
        }

        /// <summary>
        /// Middle stage of the chain. It applies the second string and wraps the remaining function
        /// in ThreeArgFormatThird.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ThreeArgFormatSecond : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo2;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ThreeArgFormatSecond(FSharpFunc<string, FSharpFunc<string, string>> clo2)
            {
                this.clo2 = clo2;
            }

            public override FSharpFunc<string, string> Invoke(string arg20)
            {
                var clo2 = this.clo2.Invoke(arg20);
                return new ThreeArgFormatThird(clo2);
            }
        }

        /// <summary>
        /// First stage of the chain. With a function of three strings, inputs a, b and c are
        /// applied in that order through First, Second and Third.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ThreeArgFormatFirst : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ThreeArgFormatFirst(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                var clo1 = this.clo1.Invoke(arg10);
                return new ThreeArgFormatSecond(clo1);
            }
        }

        /// <summary>
        /// Last stage of a two-argument chain with the same shape as TwoArgFormatSecond. It
        /// forwards the final string.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogFormatSecond : FSharpFunc<string, string>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// First stage of that chain. It applies the first string and returns a LogFormatSecond for
        /// the second.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo1 = this.clo1.Invoke(arg10);
                return new LogFormatSecond(clo1);
            }
        }

        /// <summary>
        /// Captures the details of an add-on action and, once given a telemetry and logger adapter
        /// pair, passes everything to TrackWithAdapters.
        /// </summary>
        [global::System.Serializable]
        internal sealed class NotifyAdapters<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Captured at construction, so every Invoke reports the same action, details, metadata
            /// and add-on.
            /// </summary>
            public Utilities.AddonActionStrings action;
            /// <summary>
            /// Option values, where null stands for None.
            /// </summary>
            public FSharpOption<string> details;
            public FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> metaData;
            public T addon;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal NotifyAdapters(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                // Item1 is the telemetry adapter and Item2 is the logger, the same order that
                // GetAdaptersFromParameters builds the pair in.
                TrackWithAdapters(tupledArg.Item1, tupledArg.Item2, action, details, metaData, addon);
                // null is the .NET value of F# unit.
                return null;
            }
        }

        /// <summary>
        /// Projects a set of load parameters to the telemetry and logger pair, in the shape that
        /// NotifyAdapters takes.
        /// </summary>
        [global::System.Serializable]
        internal sealed class GetAdaptersFromParameters : FSharpFunc<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal GetAdaptersFromParameters()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV4 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Three-argument closure over a logger that forwards to Error. The OptimizedClosures base
        /// lets F# callers pass all three arguments in one call rather than one at a time.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogError : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogError(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                // The arguments pass through unchanged and in order: string, int, string.
                logger.Error(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogError, but forwards to the logger's Warn.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogWarn : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogWarn(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogError, but forwards to the logger's Info.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogInfo : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogInfo(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Info(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogError, but forwards to the logger's Debug.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogDebug : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogDebug(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Debug(arg00, arg10, arg20);
                return null;
            }
        }
    }
}
