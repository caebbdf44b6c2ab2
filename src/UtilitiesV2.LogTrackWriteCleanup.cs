using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
    internal sealed partial class LogWithLevelDefault : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit>
    {
        /// <summary>
        /// Passes the three arguments unchanged to logger.Debug, then returns null, which is how F#
        /// unit appears to C# callers.
        /// </summary>
        public override Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20)
        {
            logger.Debug(arg00, arg10, arg20);
            return null;
        }
    }
    /// <summary>
    /// Captures an add-on, a level and a message so that Option.iter can run the log call later,
    /// given only the logger adapter that was found.
    /// </summary>
    [Serializable]
    internal sealed class LogToAdapter<T> : FSharpFunc<ILoggerAdapterV1, Microsoft.FSharp.Core.Unit>
    {
        public T addon;
        public Utilities.LogLevel level;
        public string msg;
        internal LogToAdapter(T addon, Utilities.LogLevel level, string msg)
        {
            this.addon = addon;
            this.level = level;
            this.msg = msg;
        }
        /// <summary>
        /// Builds a LogMessage&lt;T&gt; from the captured add-on, level and message on each call
        /// and applies it to the adapter. That LogMessage&lt;T&gt; holds the real log call.
        /// </summary>
        public override Microsoft.FSharp.Core.Unit Invoke(ILoggerAdapterV1 logger)
        {
            return new LogMessage<T>(addon, level, msg).Invoke(logger);
        }
    }
    /// <summary>
    /// Takes the logger adapter out of a LoadParametersV2 record. LogToAdapters uses it with
    /// Option.map, so a missing record gives no adapter rather than an exception.
    /// </summary>
    [Serializable]
    internal sealed class SelectLoggerAdapter : FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, ILoggerAdapterV1>
    {
        internal SelectLoggerAdapter()
        {
        }
        public override ILoggerAdapterV1 Invoke(Addon.Interfaces.V2.LoadParametersV2 p)
        {
            return p.loggerAdapter;
        }
    }
    /// <summary>
    /// Turns the reply channel that PostAndReply supplies into a GetAdapters message. The state
    /// holder then answers on that channel with its current LoadParametersV2, if it has one.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, LoadParameterMsgsV2>
    {
        internal GetAdaptersRequest()
        {
        }
        public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> rc)
        {
            return LoadParameterMsgsV2.NewGetAdapters(rc);
        }
    }
    /// <summary>
    /// Curried three-argument closure that sends one log line to the logger adapter held in the
    /// shared parameter state. It holds no state of its own.
    /// </summary>
    [Serializable]
    internal sealed class LogToAdapters<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Microsoft.FSharp.Core.Unit>
    {
        internal LogToAdapters()
        {
        }
        public override Microsoft.FSharp.Core.Unit Invoke(T addon, Utilities.LogLevel level, string msg)
        {
            // Read from the innermost call out: ask ParameterStateV2 for its parameters, map
            // Some(parameters) to Some(loggerAdapter), then log through that adapter. If the state
            // replies None, Map and Iterate both do nothing, so the line is dropped without an
            // error.
            OptionModule.Iterate<ILoggerAdapterV1>((new LogToAdapter<T>(addon, level, msg)), 
                OptionModule.Map<Addon.Interfaces.V2.LoadParametersV2, ILoggerAdapterV1>((new SelectLoggerAdapter()), 
                    ParameterStateV2.PostAndReply<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>((new GetAdaptersRequest()), null))
                );
            // Returns F# unit, which is null in C#.
            return null;
        }
    }
    /// <summary>
    /// Second step of the curried "%s: %s" formatter. It holds the function that already has the
    /// first argument and applies it to the second.
    /// </summary>
    [Serializable]
    internal sealed class FormatSecondArgument : FSharpFunc<string, string>
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> clo2;
        internal FormatSecondArgument(FSharpFunc<string, string> clo2)
        {
            this.clo2 = clo2;
        }
        public override string Invoke(string arg20)
        {
            return clo2.Invoke(arg20);
        }
    }
    /// <summary>
    /// Wraps the curried printf function so that FSharpFunc.InvokeFast can apply both strings. This
    /// type does not derive from an OptimizedClosures type, so InvokeFast calls Invoke(first) and
    /// then Invoke(second) on the result.
    /// </summary>
    [Serializable]
    internal sealed class FormatFirstArgument : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> clo1;
        internal FormatFirstArgument(FSharpFunc<string, FSharpFunc<string, string>> clo1)
        {
            this.clo1 = clo1;
        }
        /// <summary>
        /// Fixes the first "%s" by applying clo1, then wraps the partly applied formatter so that
        /// the second string can be supplied.
        /// </summary>
        public override FSharpFunc<string, string> Invoke(string arg10)
        {
            FSharpFunc<string, string> clo2 = clo1.Invoke(arg10);
            return new FormatSecondArgument(clo2);
        }
    }
    /// <summary>
    /// Curried four-argument closure built over one add-on. Each call sends an action either to
    /// telemetry or to the text log, and the captured downloaderResources.TrackAction flag chooses
    /// which one.
    /// </summary>
    [Serializable]
    internal sealed class LogOrTrack<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>
    {
        /// <summary>
        /// The add-on passed to the telemetry function or the log function, whichever one runs.
        /// </summary>
        public T addon;
        /// <summary>
        /// Only TrackAction is read here. Because the flag is read on every call, a change to it
        /// takes effect on the next call.
        /// </summary>
        public Utilities.ResumeDownloaderResources downloaderResources;
        /// <summary>
        /// Curried telemetry callback: action, description, metadata, add-on.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction;
        /// <summary>
        /// Curried log callback: add-on, level, message. This path ignores the metadata map.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction;
        internal LogOrTrack(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction)
        {
            this.addon = addon;
            this.downloaderResources = downloaderResources;
            this.telemetryFunction = telemetryFunction;
            this.logFunction = logFunction;
        }
        /// <summary>
        /// When downloaderResources.TrackAction is true, only the telemetry function runs and no text log
        /// line is written. Otherwise only the log function runs, never both.
        /// </summary>
        public override Microsoft.FSharp.Core.Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level)
        {
            // On the telemetry path the level goes unused, and description and metadata pass
            // through as options, unchanged.
            if (downloaderResources.TrackAction)
            {
                return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Microsoft.FSharp.Core.Unit>(telemetryFunction, (action), (description), (metaData), addon);
            }
            // Boxing lets the code test for null and for IFormattable whatever type
            // AddonActionStrings has. A null action gives an empty action text rather than an
            // exception.
            object boxedAction = action;
            string actionText;
            if (boxedAction == null)
            {
                actionText = "";
            }
            else if (boxedAction is IFormattable)
            {
                // Uses the invariant culture, so the action text does not depend on the machine's
                // regional settings.
                actionText = ((IFormattable)boxedAction).ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                actionText = boxedAction.ToString();
            }
            string message;
            // An F# None option is null here, so a null check is enough to test for a description.
            if (description != null)
            {
                // Builds a curried formatter for "%s: %s". Example: action text "X" and
                // description Some "failure" give "X: failure".
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>((new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, Tuple<string, string>>("%s: %s")));
                message = FSharpFunc<string, string>.InvokeFast<string>((new FormatFirstArgument(format)), actionText, description.Value);
            }
            else
            {
                // With no description, the message is the action text alone, with no colon and no
                // trailing separator.
                message = actionText;
            }
            // Applies the log function to the add-on and the level, then applies the function that
            // returns to the message.
            return FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSharpFunc<string, Microsoft.FSharp.Core.Unit>>(logFunction, (addon), (level)).Invoke(message);
        }
    }
    /// <summary>
    /// One-element lazy sequence for building the metadata map: it yields the single pair
    /// ("request_guid", guid text). The guid text uses the default "D" format with invariant
    /// culture.
    /// </summary>
    [Serializable]
    internal sealed class ResponseMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Guid requestGuid;
        /// <summary>
        /// State of the sequence: 0 means not started, 1 means the pair has been yielded, and 2
        /// means finished or closed.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public int pc;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Tuple<string, string> current;
        public ResponseMetaDataSequence(Guid requestGuid, int pc, Tuple<string, string> current)
        {
            this.requestGuid = requestGuid;
            this.pc = pc;
            this.current = current;
        }
        /// <summary>
        /// A return of 1 means "current is the next element" and 0 means "end". Trace: pc 0 takes
        /// the default branch, sets pc to 1 and yields the pair. pc 1 hits case 0, sets pc to 2 and
        /// ends. pc 2 hits case 1 and ends again.
        /// </summary>
        public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
        {
            switch ((pc - 1))
            {
                case 0:
                    pc = 2;
                    current = null;
                    return 0;
                case 1:
                    current = null;
                    return 0;
                default:
                    pc = 1;
                    current = Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                    return 1;
            }
        }
        /// <summary>
        /// Moves straight to the finished state, so an enumerator closed early yields nothing more.
        /// </summary>
        public override void Close()
        {
            pc = 2;
        }
        /// <summary>
        /// Returning false tells the F# sequence runtime that there is no cleanup code to run on
        /// Close.
        /// </summary>
        public override bool CheckClose
        {
            get { return false; }
        }
        [DebuggerNonUserCode()]
        public override Tuple<string, string> LastGenerated
        {
            get { return current; }
        }
        /// <summary>
        /// Each enumeration starts again from pc 0 on a new instance. Enumerating the sequence
        /// twice yields the pair twice rather than sharing state.
        /// </summary>
        [DebuggerNonUserCode()]
        public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
        {
            return (new ResponseMetaDataSequence(requestGuid, 0, null));
        }
    }
    /// <summary>
    /// Generic F# function value for the response handler. Specialize&lt;TResult&gt; builds a
    /// HandleResponse for one result type, and every specialization shares the captured resources
    /// and the logging callback.
    /// </summary>
    [Serializable]
    internal sealed class HandleResponseTypeFunc : FSharpTypeFunc
    {
        public Utilities.ResumeDownloaderResources downloaderResources;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;
        [DebuggerNonUserCode()]
        internal HandleResponseTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack)
        {
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
        }
        /// <summary>
        /// Called each time the handler is used at a concrete TResult, and a new HandleResponse is
        /// created on every call.
        /// </summary>
        [DebuggerNonUserCode()]
        public override object Specialize<TResult>()
        {
            return (new HandleResponse<TResult>(downloaderResources, logAndTrack, this));
        }
    }
    /// <summary>
    /// Two-argument closure that writes one HTTP response body to disk. Choice1Of2 carries the byte
    /// count, and Choice2Of2 carries a failure in the caller's TResult result type.
    /// </summary>
    [Serializable]
    internal sealed class HandleResponse<TResult> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, Utilities.ChoiceOverload<TResult>>>
    {
        public Utilities.ResumeDownloaderResources downloaderResources;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public HandleResponseTypeFunc typeFunc;
        [DebuggerNonUserCode()]
        internal HandleResponse(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, HandleResponseTypeFunc typeFunc)
        {
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.typeFunc = typeFunc;
        }
        /// <summary>
        /// Appends the response body to the download file and returns the number of bytes written.
        /// A 200 answer reaches here after the folder was cleared, so the file starts empty; a 206
        /// answer continues the partial file. A failed write is logged and becomes an EarlyFailure.
        /// </summary>
        public override FSharpChoice<long, Utilities.ChoiceOverload<TResult>> Invoke(HttpResponseMessage response, Guid requestGuid)
        {
            // The map is built before the try block so that the catch block can attach the request
            // guid to the failure log.
            FSharpMap<string, string> metaDataMap = new FSharpMap<string, string>((new ResponseMetaDataSequence(requestGuid, 0, null)));
            FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(metaDataMap);
            try
            {
                // Creates the parent folder of DestPath if it does not exist. CreateDirectory does
                // nothing when the folder is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(downloaderResources.DestPath));
                // Both streams are disposed on return and on exception, so the file handle is
                // released before the catch block runs.
                using (Stream body = response.Content.ReadAsStream())
                using (FileStream file = new FileStream(downloaderResources.DestPath, FileMode.Append, FileAccess.Write))
                {
                    // Append mode opens the file at its end, so start is the length the file
                    // already had.
                    long start = file.Position;
                    body.CopyTo(file);
                    // Example: a file of 1,000 bytes and a body of 500 bytes give start 1000 and
                    // end 1500, so 500 is returned. A file that did not exist gives start 0.
                    return FSharpChoice<long, Utilities.ChoiceOverload<TResult>>.NewChoice1Of2(file.Position - start);
                }
            }
            catch (Exception exn)
            {
                // Unwraps RuntimeWrappedException, which the runtime uses to carry thrown objects
                // that are not Exception types, so that the failure holds the real thrown value.
                Exception ex = ((exn is RuntimeWrappedException) ? (Exception)((RuntimeWrappedException)(exn)).WrappedException : exn);
                // The log entry holds only the action, "failure" and the request guid. The
                // exception itself goes only into the returned failure.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("failure"), (metaData), Utilities.LogLevel.Error);
                // The tag "DownloadWithResumeHelperV1" travels with the exception in the failure
                // value.
                return FSharpChoice<long, Utilities.ChoiceOverload<TResult>>.NewChoice2Of2(Utilities.ChoiceOverload<TResult>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
            }
        }
    }
    /// <summary>
    /// Has the same one-pair state machine as ResponseMetaDataSequence and yields ("request_guid",
    /// guid text) once for the cleanup metadata.
    /// </summary>
    [Serializable]
    internal sealed class CleanupMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Guid requestGuid;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public int pc;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Tuple<string, string> current;
        public CleanupMetaDataSequence(Guid requestGuid, int pc, Tuple<string, string> current)
        {
            this.requestGuid = requestGuid;
            this.pc = pc;
            this.current = current;
        }
        /// <summary>
        /// pc 0 yields the pair and sets pc to 1. pc 1 sets pc to 2 and ends. pc 2 ends again.
        /// </summary>
        public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
        {
            switch ((pc - 1))
            {
                case 0:
                    pc = 2;
                    current = null;
                    return 0;
                case 1:
                    current = null;
                    return 0;
                default:
                    pc = 1;
                    current = Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                    return 1;
            }
        }
        /// <summary>
        /// Marks the sequence finished so that it yields nothing after an early close.
        /// </summary>
        public override void Close()
        {
            pc = 2;
        }
        public override bool CheckClose
        {
            get { return false; }
        }
        [DebuggerNonUserCode()]
        public override Tuple<string, string> LastGenerated
        {
            get { return current; }
        }
        /// <summary>
        /// Each new enumerator starts at pc 0, so every enumeration yields the pair again.
        /// </summary>
        [DebuggerNonUserCode()]
        public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
        {
            return (new CleanupMetaDataSequence(requestGuid, 0, null));
        }
    }
    /// <summary>
    /// Generic F# function value for cleanup. Specialize&lt;TResult&gt; builds a Cleanup for the
    /// caller's result type, and every instance shares the same resources and logging callback.
    /// </summary>
    [Serializable]
    internal sealed class CleanupTypeFunc : FSharpTypeFunc
    {
        public Utilities.ResumeDownloaderResources downloaderResources;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;
        [DebuggerNonUserCode()]
        internal CleanupTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack)
        {
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
        }
        [DebuggerNonUserCode()]
        public override object Specialize<TResult>()
        {
            return (new Cleanup<TResult>(downloaderResources, logAndTrack, this));
        }
    }
    /// <summary>
    /// Closure that takes a request guid and removes the download's base folder. On success it
    /// returns unit as Choice1Of2; on an exception it returns Choice2Of2 with an early failure.
    /// </summary>
    [Serializable]
    internal sealed class Cleanup<TResult> : FSharpFunc<Guid, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<TResult>>>
    {
        public Utilities.ResumeDownloaderResources downloaderResources;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        public CleanupTypeFunc typeFunc;
        [DebuggerNonUserCode()]
        internal Cleanup(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, CleanupTypeFunc typeFunc)
        {
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.typeFunc = typeFunc;
        }
        /// <summary>
        /// The base folder is deleted recursively with everything in it. If the folder does not
        /// exist, the call returns success and logs nothing.
        /// </summary>
        public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<TResult>> Invoke(Guid requestGuid)
        {
            // The map is built before the try block so that the success and failure logs both
            // carry the request guid.
            FSharpMap<string, string> metaDataMap = new FSharpMap<string, string>((new CleanupMetaDataSequence(requestGuid, 0, null)));
            FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(metaDataMap);
            try
            {
                if (Directory.Exists(downloaderResources.BaseDirPath))
                {
                    // Recursive delete: any files in subfolders go too. A file held open elsewhere
                    // can make this throw, which the catch block below turns into a failure
                    // result.
                    Directory.Delete(downloaderResources.BaseDirPath, true);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some("success"), (metaData), Utilities.LogLevel.Info);
                }
                // null is F# unit, so Choice1Of2(null) means the cleanup succeeded with no value.
                return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<TResult>>.NewChoice1Of2(null);
            }
            catch (Exception exn)
            {
                // Unwraps a RuntimeWrappedException to its thrown object, in the same way as
                // HandleResponse, before building the failure.
                Exception ex = ((exn is RuntimeWrappedException) ? (Exception)((RuntimeWrappedException)(exn)).WrappedException : exn);
                // Logged at Error with only "failure" and the request guid. The exception detail
                // goes only into the returned failure value.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some (("failure")), (metaData), Utilities.LogLevel.Error);
                return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<TResult>>.NewChoice2Of2(Utilities.ChoiceOverload<TResult>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
            }
        }
    }
    }
}
