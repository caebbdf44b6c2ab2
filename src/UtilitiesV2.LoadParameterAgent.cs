/*
 * Keeps an add-on's loaded parameters inside a mailbox agent, answers requests for them, and
 * supplies small function objects for formatting, telemetry and logging. A LoadParameterMsgsV2
 * message is either Load, which carries a LoadParametersV2, or GetAdapters, which carries a reply
 * channel. AgentLoop starts ParameterStateLoopV2 with no parameters. ReceiveNext waits for one
 * message and passes it to HandleMessage, which stores a Load's parameters or replies to a
 * GetAdapters with the current ones, then calls ParameterStateLoopV2 again with the resulting
 * state. The state is passed along as an argument at each step rather than kept in a mutable
 * field. SelectAdapters turns stored parameters into the adapter pair that TelemetryAction takes,
 * and LogMessage picks a logger method by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
// ReSharper disable All

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        public abstract partial class LoadParameterMsgsV2 : System.IEquatable<Addon.Common.UtilitiesV2.LoadParameterMsgsV2>, System.Collections.IStructuralEquatable
        {
            /// <summary>
            /// Returns false when obj is null or is not a LoadParameterMsgsV2, and otherwise defers
            /// to the typed Equals overload.
            /// </summary>
            public override sealed bool Equals(object obj)
            {
                // The as-cast yields null for a foreign type, and the && on the next line then
                // short-circuits before the typed Equals is reached.
                var o = (Addon.Common.UtilitiesV2.LoadParameterMsgsV2)(obj as Addon.Common.UtilitiesV2.LoadParameterMsgsV2);
                return (o != null) && Equals(o);
            }

            /// <summary>
            /// Message that hands the agent a new set of parameters; it gets no reply.
            /// </summary>
            [Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            [System.Diagnostics.DebuggerTypeProxy(typeof(LoadDebugView))]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class Load : LoadParameterMsgsV2
            {

                /// <summary>
                /// Hidden from the debugger's field list; LoadDebugView shows the same value as
                /// Item instead.
                /// </summary>
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly Addon.Interfaces.V2.LoadParametersV2 item;

                /// <summary>
                /// Internal, so code outside this assembly cannot build a Load through this
                /// constructor.
                /// </summary>
                [System.Diagnostics.DebuggerNonUserCode]
                internal Load(Addon.Interfaces.V2.LoadParametersV2 item)
                {
                    this.item = item;
                }


                /// <summary>
                /// The mapping marks Item as field 0 of union case 0; GetAdapters uses case 1, so
                /// each case's number also tells the two cases apart.
                /// </summary>
                [CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [System.Diagnostics.DebuggerNonUserCode]
                public Addon.Interfaces.V2.LoadParametersV2 Item
                {
                    [System.Diagnostics.DebuggerNonUserCode]
                    get
                    {
                        return item;
                    }
                }
            }
            /// <summary>
            /// Message that asks the agent for its current parameters; the answer goes back through
            /// the carried reply channel as an option, which is empty until a Load has been
            /// handled.
            /// </summary>
            [Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            [System.Diagnostics.DebuggerTypeProxy(typeof(GetAdaptersDebugView))]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class GetAdapters : LoadParameterMsgsV2
            {

                /// <summary>
                /// The caller waits on this channel, so the agent must reply exactly once for the
                /// caller to be released.
                /// </summary>
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> item;

                [System.Diagnostics.DebuggerNonUserCode]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> item)
                {
                    this.item = item;
                }


                /// <summary>
                /// Field 0 of union case 1, which matches the mapping on GetAdaptersDebugView.Item.
                /// </summary>
                [CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [System.Diagnostics.DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> Item
                {
                    [System.Diagnostics.DebuggerNonUserCode]
                    get
                    {
                        return item;
                    }
                }
            }
            /// <summary>
            /// Debugger proxy for Load that shows the wrapped parameters as Item in place of the
            /// hidden field.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            internal class LoadDebugView
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal Load _obj;

                [System.Diagnostics.DebuggerNonUserCode]
                public LoadDebugView(Load obj)
                {
                    _obj = obj;
                }


                [CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [System.Diagnostics.DebuggerNonUserCode]
                public Addon.Interfaces.V2.LoadParametersV2 Item
                {
                    [System.Diagnostics.DebuggerNonUserCode]
                    get
                    {
                        return _obj.item;
                    }
                }
            }
            /// <summary>
            /// Debugger proxy for GetAdapters that shows the reply channel as Item.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            internal class GetAdaptersDebugView
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal GetAdapters _obj;

                [System.Diagnostics.DebuggerNonUserCode]
                public GetAdaptersDebugView(GetAdapters obj)
                {
                    _obj = obj;
                }


                [CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [System.Diagnostics.DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> Item
                {
                    [System.Diagnostics.DebuggerNonUserCode]
                    get
                    {
                        return _obj.item;
                    }
                }
            }
        }
        /// <summary>
        /// Has the shape of a mailbox body, a function from the inbox to an async computation that
        /// returns unit.
        /// </summary>
        [Serializable]
        internal sealed class AgentLoop : FSharpFunc<FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2>, FSharpAsync<Unit>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal AgentLoop()
            {
            }
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> inbox)
            {
                // Passing null as the state means no parameters are loaded, because null is how an
                // empty FSharpOption is represented.
                return UtilitiesV2.ParameterStateLoopV2<Unit>(inbox, null);
            }
        }
        /// <summary>
        /// Handles one message and chooses the state for the next round of the loop; parameters
        /// holds the state as it was before this message.
        /// </summary>
        [Serializable]
        internal sealed class HandleMessage<TResult> : FSharpFunc<Addon.Common.UtilitiesV2.LoadParameterMsgsV2, FSharpAsync<TResult>>
        {
            /// <summary>
            /// The same inbox is passed on, so every round of the loop reads from one queue.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> inbox;
            /// <summary>
            /// Current state; null until a Load arrives.
            /// </summary>
            public FSharpOption<Addon.Interfaces.V2.LoadParametersV2> parameters;

            [System.Diagnostics.DebuggerNonUserCode]
            internal HandleMessage(FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> inbox, FSharpOption<Addon.Interfaces.V2.LoadParametersV2> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            /// <summary>
            /// Example trace: with state None, GetAdapters(rc) sends None to rc; then Load(A) makes
            /// the state Some(A); a later GetAdapters sends Some(A); a further Load(B) replaces A,
            /// so the last Load wins.
            /// </summary>
            public override FSharpAsync<TResult> Invoke(Addon.Common.UtilitiesV2.LoadParameterMsgsV2 _arg1)
            {
                // Any message that is not GetAdapters is treated as Load in the else branch below.
                if (_arg1 is Addon.Common.UtilitiesV2.LoadParameterMsgsV2.GetAdapters)
                {
                    var _ = (Addon.Common.UtilitiesV2.LoadParameterMsgsV2.GetAdapters)(_arg1);
                    var rc = _.item;
                    // Replies before the loop goes on, so the waiting caller is released as soon
                    // as this message is handled; the state itself is not changed.
                    rc.Reply(parameters);
                    // Continues with the same parameters, so a request never alters what is
                    // stored.
                    return UtilitiesV2.ParameterStateLoopV2<TResult>(inbox, parameters);
                }
                else
                {
                    // A direct cast, so a message of any other subtype would throw
                    // InvalidCastException here instead of being ignored.
                    var _ = (Addon.Common.UtilitiesV2.LoadParameterMsgsV2.Load)(_arg1);
                    var p = _.item;
                    // Wraps the new parameters in Some, so from now on GetAdapters replies with a
                    // value rather than None.
                    return UtilitiesV2.ParameterStateLoopV2<TResult>(inbox, FSharpOption<Addon.Interfaces.V2.LoadParametersV2>.Some(p));
                }
            }
        }
        /// <summary>
        /// Deferred step that waits for the next message; it captures the inbox and the current
        /// state so HandleMessage can be given both.
        /// </summary>
        [Serializable]
        internal sealed class ReceiveNext<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> inbox;
            public FSharpOption<Addon.Interfaces.V2.LoadParametersV2> parameters;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ReceiveNext(FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> inbox, FSharpOption<Addon.Interfaces.V2.LoadParametersV2> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(Unit unitVar)
            {
                // Receive is given a null timeout, so the mailbox's default timeout applies, and
                // the received message is bound into a new HandleMessage that carries the current
                // state.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Addon.Common.UtilitiesV2.LoadParameterMsgsV2, TResult>(inbox.Receive( null), new HandleMessage<TResult>(inbox, parameters));
            }
        }
        /// <summary>
        /// Second step of a two-argument curried function: it forwards the last string to the
        /// closure that the first step produced.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatRest : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal KeyValueFormatRest(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }
        /// <summary>
        /// First step of a two-argument curried function: it applies the first string to clo1 and
        /// wraps the partial result so that the second string can follow.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal KeyValueFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                // clo1 already holds the format, so applying the key here fills the first %s.
                var clo2 = clo1.Invoke(arg10);
                return new KeyValueFormatRest(clo2);
            }
        }
        /// <summary>
        /// Renders one map entry as key, colon, space, value; for example, key "a" and value "1"
        /// give "a: 1".
        /// </summary>
        [Serializable]
        internal sealed class FormatKeyValue : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatKeyValue()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // Builds a formatter for the "%s: %s" pattern that takes two strings in turn.
                var clo1 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast applies both arguments in one call; KeyValueFormat then
                // KeyValueFormatRest pass the key and then the value on to the formatter.
                return FSharpFunc<string, string>.InvokeFast<string>(new KeyValueFormat(clo1), kvp.Key, kvp.Value);
            }
        }
        /// <summary>
        /// Flattens a string map into one line of entries joined by semicolons.
        /// </summary>
        [Serializable]
        internal sealed class FormatMetaData : FSharpFunc<FSharpMap<string, string>, string>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatMetaData()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                // F# maps enumerate in ascending key order, so {b→2, a→1} gives "a: 1;b: 2"; an
                // empty map gives an empty string, and no separator trails the last entry.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new FormatKeyValue(), meta));
            }
        }
        /// <summary>
        /// Final step of a two-string curried function that forwards its argument to the held
        /// closure.
        /// </summary>
        [Serializable]
        internal sealed class FormatTwoArgsRest : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatTwoArgsRest(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }
        /// <summary>
        /// First step of a two-string curried function; it applies the first string and wraps the
        /// result in FormatTwoArgsRest.
        /// </summary>
        [Serializable]
        internal sealed class FormatTwoArgs : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatTwoArgs(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo2 = clo1.Invoke(arg10);
                return new FormatTwoArgsRest(clo2);
            }
        }
        /// <summary>
        /// Third and last step of a three-string curried function, which yields the final string.
        /// </summary>
        [Serializable]
        internal sealed class FormatThreeArgsLast : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatThreeArgsLast(FSharpFunc<string, string> clo3)
            {
                this.clo3 = clo3;
            }

            public override string Invoke(string arg30)
            {
                return clo3.Invoke(arg30);
            }
        }
        /// <summary>
        /// Second step of a three-string curried function; it applies the middle string and wraps
        /// the result in FormatThreeArgsLast.
        /// </summary>
        [Serializable]
        internal sealed class FormatThreeArgsSecond : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatThreeArgsSecond(FSharpFunc<string, FSharpFunc<string, string>> clo2)
            {
                this.clo2 = clo2;
            }

            public override FSharpFunc<string, string> Invoke(string arg20)
            {
                var clo3 = clo2.Invoke(arg20);
                return new FormatThreeArgsLast(clo3);
            }
        }
        /// <summary>
        /// First step of a three-string curried function; each step takes one string and wraps the
        /// next closure, so the three strings are applied in order.
        /// </summary>
        [Serializable]
        internal sealed class FormatThreeArgs : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatThreeArgs(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                // Applying the first string leaves a two-step closure, which FormatThreeArgsSecond
                // then carries forward.
                var clo2 = clo1.Invoke(arg10);
                return new FormatThreeArgsSecond(clo2);
            }
        }
        /// <summary>
        /// Last step of a two-string curried function, with the same forwarding as
        /// FormatTwoArgsRest.
        /// </summary>
        [Serializable]
        internal sealed class FormatPairArgsRest : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatPairArgsRest(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }
        /// <summary>
        /// First step of a two-string curried function; it applies the first string to clo1 and
        /// wraps the result in FormatPairArgsRest.
        /// </summary>
        [Serializable]
        internal sealed class FormatPairArgs : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatPairArgs(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo2 = clo1.Invoke(arg10);
                return new FormatPairArgsRest(clo2);
            }
        }
        [Serializable]
        internal sealed partial class TelemetryAction<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Action being reported for the add-on.
            /// </summary>
            public Addon.Common.Utilities.AddonActionStrings action;
            /// <summary>
            /// Optional free text; None leaves it out of the event.
            /// </summary>
            public FSharpOption<string> details;
            /// <summary>
            /// Optional key/value pairs attached to the event.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> metaData;
            /// <summary>
            /// Add-on that the event is recorded for; it is passed unchanged to TrackActionEvent.
            /// </summary>
            public T addon;

            [System.Diagnostics.DebuggerNonUserCode]
            internal TelemetryAction(Addon.Common.Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            /// <summary>
            /// Sends the action as a telemetry event through UtilitiesV1.TrackActionEvent.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                // A new TrackActionEvent is built on each call from the captured fields, and the
                // adapter pair is handed straight on.
                return new UtilitiesV1.TrackActionEvent<T>(addon, action, details, metaData).Invoke(tupledArg);
            }
        }
        /// <summary>
        /// Projects loaded parameters into the (telemetry, logger) pair, which is the argument
        /// shape that TelemetryAction.Invoke takes.
        /// </summary>
        [Serializable]
        internal sealed class SelectAdapters : FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectAdapters()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(Addon.Interfaces.V2.LoadParametersV2 p)
            {
                // Copies the two adapter references from p; the other members of LoadParametersV2
                // are not passed on.
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }
        /// <summary>
        /// Turns a reply channel into a GetAdapters message, which fits the message-builder shape
        /// that a mailbox request needs.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, Addon.Common.UtilitiesV2.LoadParameterMsgsV2>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal GetAdaptersMessage()
            {
            }

            public override Addon.Common.UtilitiesV2.LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> rc)
            {
                // The message is built through NewGetAdapters from rc, so the agent's reply goes
                // to this channel.
                return Addon.Common.UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }
        /// <summary>
        /// Three-argument logger call that takes the add-on id, version and message in that order
        /// and writes them at error level.
        /// </summary>
        [Serializable]
        internal sealed class LogError : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogError(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                // The argument order is id, version, message, as LogMessage supplies them.
                logger.Error(arg00, arg10, arg20);
                // Null is the runtime value of F# unit, so this returns unit.
                return null;
            }
        }
        /// <summary>
        /// Same forwarding as LogError, but writes at warning level.
        /// </summary>
        [Serializable]
        internal sealed class LogWarn : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [System.Diagnostics.DebuggerNonUserCode]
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
        /// Same forwarding as LogError, but writes at info level.
        /// </summary>
        [Serializable]
        internal sealed class LogInfo : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [System.Diagnostics.DebuggerNonUserCode]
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
        /// Same forwarding as LogError, but writes at debug level.
        /// </summary>
        [Serializable]
        internal sealed class LogDebug : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            [System.Diagnostics.DebuggerNonUserCode]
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
        [Serializable]
        internal sealed partial class LogMessage<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// The type is left open; only its Id and Version members are read, and they are
            /// resolved at run time.
            /// </summary>
            public T addon;
            /// <summary>
            /// Chooses the writer; any level other than Warn, Info or Debug goes to the error
            /// writer.
            /// </summary>
            public Addon.Common.Utilities.LogLevel level;
            /// <summary>
            /// Text that is passed unchanged as the third argument.
            /// </summary>
            public string msg;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogMessage(T addon, Addon.Common.Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Warn, Info and Debug get their own writer; any other level, Error included, goes to
            /// the error writer. The add-on's Id and Version are read at run time.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // Holds the writer chosen for this call; a new one is created each time Invoke
                // runs.
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Dispatches on the union tag, so only the case matters here and not any data the
                // level carries.
                switch (level.Tag)
                {
                    case Addon.Common.Utilities.LogLevel.Tags.Warn:
                        write = new LogWarn(logger);
                        break;
                    case Addon.Common.Utilities.LogLevel.Tags.Info:
                        write = new LogInfo(logger);
                        break;
                    case Addon.Common.Utilities.LogLevel.Tags.Debug:
                        write = new LogDebug(logger);
                        break;
                    // Also catches Error, so adding a new level sends it to the error writer until
                    // a case is added for it.
                    default:
                        write = new LogError(logger);
                        break;
                }
                // A dynamic read, so an add-on with no Id member throws RuntimeBinderException
                // here rather than failing at compile time.
                string id = ((dynamic)addon).Id;
                // Version must convert to int, or the dynamic binding throws at run time.
                int version = ((dynamic)addon).Version;
                // Writes the id, version and message through the writer that the switch chose.
                return write.Invoke(id, version, msg);
            }
        }
        [Serializable]
        internal sealed partial class RequestLoggerAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, Addon.Common.UtilitiesV2.LoadParameterMsgsV2>
        {
            /// <summary>
            /// Takes no captured state; each instance has the same shape as GetAdaptersMessage,
            /// from a reply channel to a message.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestLoggerAdapters()
            {
            }
        }
    }
}
