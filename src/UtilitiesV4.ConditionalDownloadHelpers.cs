/*
 * Holds the small F# function objects and lazy sequences used when a resumable download finishes.
 * Accessors read the logger adapter out of the load parameters and wrap a reply channel in a
 * GetAdapters message. Factories build a proxied HttpClientHandler and an HttpClient over it, and
 * generators yield request_guid (and optionally size) key/value pairs. CleanupDownload removes the
 * stored ETag and content-length entries, then asks the resume helper to delete the working
 * directory, and only if that succeeds goes on to ReturnDownloadComplete, which ends the either
 * chain with a DownloadComplete action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Function object that returns the loggerAdapter field of the parameters it is given; a
        /// null argument throws NullReferenceException, since there is no check.
        /// </summary>
        [Serializable]
        internal sealed class GetLoggerAdapter : FSharpFunc<LoadParametersV4, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal GetLoggerAdapter()
            {
            }
            public override ILoggerAdapterV1 Invoke(LoadParametersV4 p)
            {
                return p.loggerAdapter;
            }
        }
        /// <summary>
        /// Maps a reply channel to the GetAdapters case of LoadParameterMsgsV4. This is the
        /// channel-to-message shape that a mailbox's PostAndReply style calls take, so the reply
        /// arrives later as an optional LoadParametersV4.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMessage()
            {
            }
            public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                return LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }
        /// <summary>
        /// Second stage of a curried two-string function: it holds the result of applying the first
        /// argument and applies the second on Invoke.
        /// </summary>
        [Serializable]
        internal sealed class FormatSecond : FSharpFunc<string, string>
        {
            /// <summary>
            /// The inner function already applied to the first string; FormatFirst supplies it.
            /// </summary>
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;
            [DebuggerNonUserCode]
            internal FormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            public override string Invoke(string second)
            {
                return clo2.Invoke(second);
            }
        }
        /// <summary>
        /// First stage of a curried two-string function. Invoke("a") applies clo1 to "a" and wraps
        /// the result, so calling Invoke("a") and then Invoke("b") gives the same string as
        /// clo1.Invoke("a").Invoke("b").
        /// </summary>
        [Serializable]
        internal sealed class FormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;
            [DebuggerNonUserCode]
            internal FormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> clo2 = clo1.Invoke(first);
                return new FormatSecond(clo2);
            }
        }
        /// <summary>
        /// Parses text to a 64-bit integer with F#'s ParseInt64, which trims whitespace and also
        /// accepts 0x, 0o and 0b prefixes. Non-numeric text throws FormatException, and a value
        /// outside the Int64 range throws OverflowException.
        /// </summary>
        [Serializable]
        internal sealed class ParseInt64Func : FSharpFunc<string, long>
        {
            [DebuggerNonUserCode]
            internal ParseInt64Func()
            {
            }
            public override long Invoke(string value)
            {
                return global::Microsoft.FSharp.Core.LanguagePrimitives.ParseInt64(value);
            }
        }
        /// <summary>
        /// Lazy sequence with exactly one element: the pair ("request_guid", guid in the default
        /// "D" format, for example 36 characters with hyphens). The pc field drives it: 0 yields
        /// the pair, 1 ends the sequence, and 2 is the terminal state.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidSequence : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;
            public RequestGuidSequence(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }
            /// <summary>
            /// A return of 1 means current holds a new element, and 0 means the sequence is
            /// finished. The next parameter is never assigned, because no nested sequence is
            /// spliced in.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    // Covers pc 0, a fresh enumerator, and also any unexpected pc value, which
                    // restarts the single yield.
                    default:
                        {
                            this.pc = 1;
                            UtilitiesV4.RequestGuidSequence generator = this;
                            generator.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString());
                            return 1;
                        }
                    // Second MoveNext after the yield: moves to the terminal state and clears
                    // current so the pair is no longer exposed.
                    case 1:
                        {
                            this.pc = 2;
                            this.current = null;
                            return 0;
                        }
                    case 2:
                        {
                            this.current = null;
                            return 0;
                        }
                }
            }
            /// <summary>
            /// Forces the terminal state, so any later GenerateNext returns 0 without yielding.
            /// </summary>
            public override void Close()
            {
                this.pc = 2;
            }
            /// <summary>
            /// Returns false in every state because the sequence holds nothing that needs
            /// disposing; enumerator disposal therefore has no cleanup to run.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    switch (this.pc)
                    {
                        case 0:
                        case 2:
                            {
                                return false;
                            }
                        case 1:
                            {
                                return false;
                            }
                    }
                    return false;
                }
            }
            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            /// <summary>
            /// Each enumeration starts from pc 0 with an empty current, so the sequence can be
            /// enumerated any number of times and yields the same single pair each time.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV4.RequestGuidSequence(this.requestGuid, 0, null);
            }
        }
        /// <summary>
        /// Wraps a handler in a new HttpClient; under the standard HttpClient constructor,
        /// disposing the client also disposes that handler.
        /// </summary>
        [Serializable]
        internal sealed class CreateHttpClient : FSharpFunc<HttpClientHandler, HttpClient>
        {
            [DebuggerNonUserCode]
            internal CreateHttpClient()
            {
            }
            public override HttpClient Invoke(HttpClientHandler x)
            {
                return new HttpClient(x);
            }
        }
        /// <summary>
        /// Builds a handler whose Proxy is the given WebProxy; composed with CreateHttpClient it
        /// turns a proxy into a ready client.
        /// </summary>
        [Serializable]
        internal sealed class CreateHttpClientHandler : FSharpFunc<WebProxy, HttpClientHandler>
        {
            [DebuggerNonUserCode]
            internal CreateHttpClientHandler()
            {
            }
            public override HttpClientHandler Invoke(WebProxy x)
            {
                return new HttpClientHandler
                {
                    Proxy = x
                };
            }
        }
        /// <summary>
        /// Lazy two-element sequence: first ("size", size), then ("request_guid", guid). The pc
        /// field moves 0 → 1 → 2 → 3; states 0 and 1 each yield one pair, 2 ends the sequence, and
        /// 3 is terminal. The switch lists the cases out of numeric order, but the path through the
        /// states is still this linear one.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeAndRequestGuidSequence : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public long size;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;
            public SizeAndRequestGuidSequence(Guid requestGuid, long size, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.size = size;
                this.pc = pc;
                this.current = current;
            }
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    default:
                        {
                            this.pc = 1;
                            UtilitiesV4.SizeAndRequestGuidSequence generator = this;
                            // Invariant culture keeps the number free of group separators and
                            // culture-specific signs, so a size of 1048576 yields "1048576" and -5
                            // yields "-5" on every machine.
                            generator.current = new Tuple<string, string>("size", this.size.ToString(CultureInfo.InvariantCulture));
                            return 1;
                        }
                    // Reached after both pairs have been yielded; moves to terminal state 3 and
                    // clears current.
                    case 2:
                        {
                            this.pc = 3;
                            this.current = null;
                            return 0;
                        }
                    case 3:
                        {
                            this.current = null;
                            return 0;
                        }
                    // Second step: yields the request_guid pair and sets pc to 2 so the next call
                    // ends the sequence.
                    case 1:
                        {
                            this.pc = 2;
                            UtilitiesV4.SizeAndRequestGuidSequence generator = this;
                            generator.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString());
                            return 1;
                        }
                }
            }
            public override void Close()
            {
                // State 3 is terminal here (not 2 as in the one-element sequences), so
                // GenerateNext returns 0 from then on.
                this.pc = 3;
            }
            /// <summary>
            /// Returns false for every pc, so disposing part-way through runs no cleanup.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    switch (this.pc)
                    {
                        case 0:
                        case 3:
                            {
                                return false;
                            }
                        case 2:
                            {
                                return false;
                            }
                        case 1:
                            {
                                return false;
                            }
                    }
                    return false;
                }
            }
            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Restarts at pc 0 with the captured guid and size, so a re-enumeration yields
                // size and then request_guid again.
                return new UtilitiesV4.SizeAndRequestGuidSequence(this.requestGuid, this.size, 0, null);
            }
        }
        /// <summary>
        /// Same single-pair request_guid sequence as RequestGuidSequence, with the same state
        /// numbering (0 yields, 1 ends, 2 terminal).
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class OtherRequestGuidSequence : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;
            public OtherRequestGuidSequence(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    default:
                        {
                            this.pc = 1;
                            UtilitiesV4.OtherRequestGuidSequence generator = this;
                            generator.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString());
                            return 1;
                        }
                    case 1:
                        {
                            this.pc = 2;
                            this.current = null;
                            return 0;
                        }
                    case 2:
                        {
                            this.current = null;
                            return 0;
                        }
                }
            }
            /// <summary>
            /// Moves to terminal state 2, after which no further pair is yielded.
            /// </summary>
            public override void Close()
            {
                this.pc = 2;
            }
            public override bool CheckClose
            {
                get
                {
                    switch (this.pc)
                    {
                        case 0:
                        case 2:
                            {
                                return false;
                            }
                        case 1:
                            {
                                return false;
                            }
                    }
                    return false;
                }
            }
            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            /// <summary>
            /// A fresh enumerator starts at pc 0 so each pass yields the pair once.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV4.OtherRequestGuidSequence(this.requestGuid, 0, null);
            }
        }
        /// <summary>
        /// Final step of the cleanup chain. It ignores its unit argument and returns Choice2Of2,
        /// which the either builder treats as the short-circuit branch, so the computation stops
        /// here and carries a message rather than a value.
        /// </summary>
        [Serializable]
        internal sealed class ReturnDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerNonUserCode]
            internal ReturnDownloadComplete(FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.metaData = metaData;
                this.response = response;
            }
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // The status text is the lower-cased HttpStatusCode enum name, for example OK
                // becomes "ok" and NotModified becomes "notmodified". A code with no enum name
                // becomes its digits, for example "299". The metadata is passed through unchanged
                // inside the DownloadComplete action.
                return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.response.StatusCode.ToString().ToLowerInvariant()), this.metaData))));
            }
        }
        /// <summary>
        /// Clears the per-download resume state and then finishes the download; the steps must run
        /// in the order shown in Invoke.
        /// </summary>
        [Serializable]
        internal sealed class CleanupDownload : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// App state store that holds the ETag and content-length entries under the keys named
            /// by downloaderResources.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Supplies the app state keys for the ETag and content length, and the base directory
            /// that gets deleted.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            /// <summary>
            /// Curried logging callback taking an action, an optional detail string, optional
            /// metadata and a log level; it is handed to TryDeleteDirectory unchanged.
            /// </summary>
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerNonUserCode]
            internal CleanupDownload(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }
            /// <summary>
            /// Both app state entries are removed before the directory delete is tried, so they are
            /// gone even when that delete fails. Bind continues to ReturnDownloadComplete only if
            /// TryDeleteDirectory returns Choice1Of2. If it returns Choice2Of2, that message is
            /// returned as is and no DownloadComplete action is produced.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                this.appstate.RemoveEntry(this.downloaderResources.EtagKey);
                this.appstate.RemoveEntry(this.downloaderResources.ContentLengthKey);
                // Built up front as the continuation; it runs only if the directory delete
                // succeeds.
                UtilitiesV4.ReturnDownloadComplete k = new UtilitiesV4.ReturnDownloadComplete(this.metaData, this.response);
                // The request guid and base path identify which download's directory the helper
                // removes.
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.BaseDirPath, this.logAndTrack), k);
            }
        }
    }
}
