/*
 * Implements the ETag gate of a resumable download as a chain of function objects, plus helpers
 * that build small key/value metadata maps for logging. CachedEtagCheck runs first: it turns the
 * cached ETag option into an either-choice, failing early when it is absent, and otherwise binds
 * into EtagHeaderCheck. That step reads the ETag header of the HTTP response, fails early when it
 * is null or empty, and otherwise binds into CompareEtag with both tags. Each step takes the same
 * captured resources through its constructor and passes them on unchanged. StoreContentLength
 * writes a length into app state and logs it with a map built from SizeMetadata, one of three
 * resettable sequences that each yield two string pairs.
 */
using System;
using System.Collections.Generic;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Addon.Common;
using System.Runtime.ExceptionServices;
using Exceptions = Microsoft.    FSharp.Core.ExtraTopLevelOperators;
using System.IO.Compression;
using FSharpx.Collections;
using System.Diagnostics;
using System.Globalization;
using Microsoft.FSharp.Core.CompilerServices;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Closure that runs the second check of the resume chain: it needs a non-empty ETag on the
        /// server response before handing both tags and all shared resources on to CompareEtag.
        /// </summary>
        [Serializable]
        internal sealed class EtagHeaderCheck : FSharpFunc<string, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Apart from response and defaultMetaData, which Invoke reads itself, these captured
            /// values are only forwarded to CompareEtag.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal EtagHeaderCheck(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// The cachedEtag argument is the value CachedEtagCheck unwrapped from its option, so
            /// only the server's tag is validated here.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(string cachedEtag)
            {
                Choice.EitherBuilder builder = Utilities.either;
                // The header may be absent, so the null test comes before reading Tag; otherwise a
                // response without an ETag would throw instead of producing an early failure.
                string etag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                FSharpChoice<string, Utilities.ChoiceOverload<Unit>> etagChoice;
                // A missing header and an empty tag are treated alike: both become the same
                // FailureRetrieveEtag failure with the detail "missing".
                if (string.IsNullOrEmpty(etag))
                {
                    // The failure carries defaultMetaData so the logged event keeps the request's
                    // base metadata.
                    etagChoice = FSharpChoice<string, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData))));
                }
                else
                {
                    etagChoice = FSharpChoice<string, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(etag);
                }
                // Binding on the either builder means CompareEtag only runs when etagChoice is Choice1Of2;
                // an early failure passes straight through as the result without touching app
                // state or files.
                return builder.Bind<string, Utilities.ChoiceOverload<Unit>, Unit>(etagChoice, new UtilitiesV4.CompareEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response, cachedEtag));
            }
        }

        /// <summary>
        /// First step of the ETag chain: it requires a cached ETag before any check of the server
        /// response is made.
        /// </summary>
        [Serializable]
        internal sealed class CachedEtagCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// Unlike EtagHeaderCheck, this step holds the cached tag as an option; EtagHeaderCheck
            /// receives the unwrapped string as its Invoke argument instead of as a field.
            /// </summary>
            public FSharpOption<string> cachedEtag;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal CachedEtagCheck(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// OptionToChoice maps None to the FailureAppstate early failure with the detail
            /// "etag_missing", which Bind returns unchanged, and maps Some "abc" to Choice1Of2, so
            /// Bind calls EtagHeaderCheck.Invoke("abc"). Because the cached tag is checked first, a
            /// request lacking both tags reports etag_missing rather than the header failure.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                return Utilities.either.Bind<string, Utilities.ChoiceOverload<Unit>, Unit>(Utilities.OptionToChoice<Utilities.ChoiceOverload<Unit>, string>(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("etag_missing"), defaultMetaData))), cachedEtag), new UtilitiesV4.EtagHeaderCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Two-pair sequence for the content-length log event: ("size", x) and then
        /// ("request_guid", requestGuid).
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long x;
            /// <summary>
            /// Position in the sequence: 0 before the first pair, 1 after size, 2 after
            /// request_guid, and 3 once finished or closed.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeMetadata(Guid requestGuid, long x, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.x = x;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when current holds a newly produced pair and 0 when the sequence is
            /// exhausted; the next argument is never assigned.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 0:
                        this.pc = 1;
                        // Invariant culture keeps the digits and any minus sign independent of the
                        // thread's culture, so 2048 is always written as "2048".
                        this.current = new Tuple<string, string>("size", this.x.ToString(CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        this.pc = 2;
                        // A null format gives the default hyphenated 8-4-4-4-12 hex form of the
                        // Guid.
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    default:
                        // Any pc other than 0 or 1 ends the sequence, including later calls after
                        // exhaustion or Close.
                        this.pc = 3;
                        this.current = null;
                        return 0;
                }
            }

            /// <summary>
            /// Setting pc to 3 routes every later GenerateNext into the default branch, so a closed
            /// enumerator yields nothing more.
            /// </summary>
            public override void Close()
            {
                this.pc = 3;
            }

            /// <summary>
            /// Returning false indicates there is nothing to release when enumeration stops early.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A fresh enumerator restarts at pc 0 with the same captured values, so the
                // sequence can be enumerated more than once with identical results.
                return new UtilitiesV4.SizeMetadata(this.requestGuid, this.x, 0, null);
            }
        }

        /// <summary>
        /// Closure that records the content length in app state under the downloaderResources.ContentLengthKey
        /// key and then logs a SetAppstateValue event at Info level.
        /// </summary>
        [Serializable]
        internal sealed class StoreContentLength : FSharpFunc<long, Unit>
        {
            /// <summary>
            /// Only appstate, the key taken from downloaderResources, the logger and requestGuid
            /// are needed, because this step writes one value and logs it.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public Guid requestGuid;

            internal StoreContentLength(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
            }

            /// <summary>
            /// For x = 2048, the string "2048" is stored under ContentLengthKey, and then
            /// SetAppstateValue is logged with the detail "size" and a map holding request_guid and
            /// size "2048". The app-state write happens before the log call, so the event is only
            /// logged after AddEntry has returned.
            /// </summary>
            public override Unit Invoke(long x)
            {
                string contentLength = x.ToString(CultureInfo.InvariantCulture);
                this.appstate.AddEntry(this.downloaderResources.ContentLengthKey, contentLength);
                // The map is filled by enumerating SizeMetadata from pc 0; its two keys are
                // distinct, so both pairs end up in the map.
                FSharpMap<string, string> metaData = new FSharpMap<string, string>(new UtilitiesV4.SizeMetadata(requestGuid, x, 0, null));
                // InvokeFast applies all four arguments of the curried logAndTrack in a single
                // call, and its Unit result becomes this Invoke's result.
                return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(metaData), Utilities.LogLevel.Info);
            }
        }

        /// <summary>
        /// Two-pair sequence yielding ("request_guid", requestGuid) and then ("etag", etag); it
        /// follows the same pc protocol as SizeMetadata.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class EtagMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string etag;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public EtagMetadata(Guid requestGuid, string etag, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.etag = etag;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// The yield order differs from SizeMetadata, but once the pairs go into an FSharpMap,
            /// lookups depend only on the keys.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 0:
                        this.pc = 1;
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        this.pc = 2;
                        // The tag string is placed in the pair unchanged.
                        this.current = new Tuple<string, string>("etag", this.etag);
                        return 1;
                    default:
                        this.pc = 3;
                        this.current = null;
                        return 0;
                }
            }

            public override void Close()
            {
                // Marks the sequence finished so that no further pairs are produced.
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // The restart keeps the same requestGuid and etag, so every enumeration yields the
                // same two pairs.
                return new UtilitiesV4.EtagMetadata(this.requestGuid, this.etag, 0, null);
            }
        }

        /// <summary>
        /// Same protocol and same keys as SizeMetadata, with the length held in a field named size;
        /// it yields ("size", size) and then ("request_guid", requestGuid).
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class DownloadedSizeMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long size;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public DownloadedSizeMetadata(Guid requestGuid, long size, int pc, Tuple<string, string> current)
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
                    case 0:
                        this.pc = 1;
                        // Invariant formatting, so the size string matches the value stored by
                        // StoreContentLength for the same number.
                        this.current = new Tuple<string, string>("size", this.size.ToString(CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        this.pc = 2;
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    default:
                        this.pc = 3;
                        this.current = null;
                        return 0;
                }
            }

            public override void Close()
            {
                // Sets pc to 3 so that any later GenerateNext call returns 0.
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Starts again from pc 0 with the captured size and requestGuid.
                return new UtilitiesV4.DownloadedSizeMetadata(this.requestGuid, this.size, 0, null);
            }
        }

        [Serializable]
        internal sealed partial class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// The same curried four-argument logger that the other steps capture: action, optional
            /// detail, optional metadata and level.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// An HttpResponseMessage held under the name _arg6.
            /// </summary>
            public HttpResponseMessage _arg6;

            /// <summary>
            /// Only stores its three arguments; no other work happens at construction.
            /// </summary>
            internal LogDownloadCompleteStep(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }
        }
    }
}
