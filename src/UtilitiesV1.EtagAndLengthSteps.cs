/*
 * Builds the F# closures and metadata sequences used by the V1 downloader to check a cached entity
 * tag and to record and verify content length. VerifyCachedEtag gates the etag path on the cached
 * tag, turning a missing tag into an early failure before the RetrieveEtag step.
 * VerifyContentLength checks the file against the header length, or against the downloaded byte
 * count when there is none. Only when that check succeeds does it log completion through
 * LogDownloadComplete. SetContentLengthState and VerifyContentLength both store a size under
 * downloaderResources.ContentLengthKey and log it with a two-entry metadata map built from
 * SizeMetaData or DownloadedSizeMetaData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    /*
     * Utility functions for Downloader V1.
     */
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Closure for the cached-etag step: all captured state except cachedEtag is only forwarded
        /// to RetrieveEtag unchanged, so a new argument RetrieveEtag needs must be captured here
        /// too.
        /// </summary>
        [Serializable]
        internal sealed class VerifyCachedEtag : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried logger taking an action, an optional detail string, optional metadata and a
            /// log level, shared by every step in this file.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// These three generic functions are not invoked in this class; they only travel onward
            /// to RetrieveEtag.
            /// </summary>
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Net.Http.HttpResponseMessage response;

            [System.Diagnostics.DebuggerNonUserCode]
            internal VerifyCachedEtag(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, System.Net.Http.HttpResponseMessage response)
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
            /// Continues with RetrieveEtag only when a cached entity tag exists. When cachedEtag is None,
            /// the result is an EarlyFailure tagged FailureAppstate with detail "etag_missing" and
            /// defaultMetaData, and RetrieveEtag is never built or run.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // OptionToChoice maps Some etag to the success branch, whose string Bind hands to
                // RetrieveEtag, and maps None to the prepared EarlyFailure; that failure value is
                // allocated on every call even when the tag is present.
                return Utilities.either.Bind<string, Utilities.ChoiceOverload<Unit>, Unit>(Utilities.OptionToChoice<Utilities.ChoiceOverload<Unit>, string>(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("etag_missing"), defaultMetaData))), cachedEtag), new RetrieveEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Lazy two-item sequence that yields ("size", x) and then ("request_guid", requestGuid),
        /// and is consumed by the FSharpMap constructor in SetContentLengthState.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeMetaData : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            /// <summary>
            /// The size to report, formatted with the invariant culture when yielded.
            /// </summary>
            public long x;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeMetaData(Guid requestGuid, long x, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.x = x;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when current holds a new item and 0 at the end; it never assigns next, so
            /// the sequence never delegates to another sequence.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        // Guid.ToString with a null format gives the hyphenated 32-digit form, so
                        // this value has the same layout as the other request_guid entries.
                        this.current = new Tuple<string, string>("request_guid", requestGuid != null ? requestGuid is System.IFormattable ? ((System.IFormattable)requestGuid).ToString(null, CultureInfo.InvariantCulture) : requestGuid.ToString() : "");
                        return 1;
                    // A call after the second item moves to the finished state and falls through
                    // to clear current.
                    case 2:
                        this.pc = 3;
                        break;
                    case 3:
                        break;
                    default:
                        this.pc = 1;
                        // A long is never null, so this always yields its invariant-culture
                        // digits; for example 1048576 becomes "1048576" whatever the thread
                        // culture is.
                        this.current = new Tuple<string, string>("size", x != null ? x is System.IFormattable ? ((System.IFormattable)x).ToString(null, CultureInfo.InvariantCulture) : x.ToString() : "");
                        return 1;
                }

                // Clearing current at the end means LastGenerated returns null once the sequence
                // is exhausted.
                this.current = null;
                return 0;
            }

            /// <summary>
            /// Jumps straight to the finished state, so any later GenerateNext yields nothing.
            /// </summary>
            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            /// <summary>
            /// Each enumeration gets a new instance starting at state 0, so enumerating the
            /// sequence twice yields both pairs again rather than continuing from a shared state.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new SizeMetaData(this.requestGuid, this.x, 0, null);
            }
        }

        /// <summary>
        /// Records a known content length: the value goes to app state first and is logged second,
        /// which is the reverse of the order in VerifyContentLength.
        /// </summary>
        [Serializable]
        internal sealed class SetContentLengthState : FSharpFunc<long, Unit>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public Guid requestGuid;

            [System.Diagnostics.DebuggerNonUserCode]
            internal SetContentLengthState(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
            }

            public override Unit Invoke(long x)
            {
                // Writes under the same key, downloaderResources.ContentLengthKey, that VerifyContentLength
                // uses. Both paths therefore feed one app state entry.
                appstate.AddEntry(downloaderResources.ContentLengthKey, x != null ? x is System.IFormattable ? ((System.IFormattable)x).ToString(null, CultureInfo.InvariantCulture) : x.ToString() : "");
                // The map holds exactly two keys, "size" and "request_guid"; for x = 2048 the size
                // entry is "2048".
                var defaultMetaData = new FSharpMap<string, string>(new SizeMetaData(requestGuid, x, 0, null));

                // Logs SetAppstateValue with detail "size" at Info level, passing the map as
                // metadata and returning the logger's Unit.
                return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(defaultMetaData), Utilities.LogLevel.Info);
            }
        }

        /// <summary>
        /// Two-item sequence that yields ("request_guid", requestGuid) and then ("etag", etag); it
        /// follows the same state scheme as SizeMetaData, with the key order swapped.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class EtagMetaData : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public string etag;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public EtagMetaData(Guid requestGuid, string etag, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.etag = etag;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        // The etag string is yielded as stored, with no formatting or trimming.
                        this.current = new Tuple<string, string>("etag", etag);
                        return 1;
                    case 2:
                        this.pc = 3;
                        break;
                    case 3:
                        break;
                    default:
                        this.pc = 1;
                        // First item: the request guid in the same hyphenated form as the other
                        // metadata sequences.
                        this.current = new Tuple<string, string>("request_guid", requestGuid != null ? requestGuid is System.IFormattable ? ((System.IFormattable)requestGuid).ToString(null, CultureInfo.InvariantCulture) : requestGuid.ToString() : "");
                        return 1;
                }

                this.current = null;
                return 0;
            }

            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new EtagMetaData(this.requestGuid, this.etag, 0, null);
            }
        }

        /// <summary>
        /// Same generator as SizeMetaData but over the received byte count; VerifyContentLength
        /// uses it when the response carried no length header.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class DownloadedSizeMetaData : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public long downloadedLength;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int pc;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public DownloadedSizeMetaData(Guid requestGuid, long downloadedLength, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.downloadedLength = downloadedLength;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        this.current = new Tuple<string, string>("request_guid", requestGuid != null ? requestGuid is System.IFormattable ? ((System.IFormattable)requestGuid).ToString(null, CultureInfo.InvariantCulture) : requestGuid.ToString() : "");
                        return 1;
                    case 2:
                        this.pc = 3;
                        break;
                    case 3:
                        break;
                    default:
                        this.pc = 1;
                        // As in SizeMetaData, a long is never null, so this always yields the
                        // invariant-culture digits of the received length.
                        this.current = new Tuple<string, string>("size", downloadedLength != null ? downloadedLength is System.IFormattable ? ((System.IFormattable)downloadedLength).ToString(null, CultureInfo.InvariantCulture) : downloadedLength.ToString() : "");
                        return 1;
                }

                this.current = null;
                return 0;
            }

            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new DownloadedSizeMetaData(this.requestGuid, this.downloadedLength, 0, null);
            }
        }

        /// <summary>
        /// Final step of a successful download: it logs completion and produces the success value
        /// ending the either chain.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Net.Http.HttpResponseMessage response;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogDownloadComplete(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, System.Net.Http.HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // The detail is the HttpStatusCode enum name in lower case, for example OK becomes
                // "ok" and PartialContent becomes "partialcontent"; a code with no enum name
                // yields its number as text.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData, Utilities.LogLevel.Info);

                // In F#-compiled code Unit is represented by null, so this is the success branch
                // with a unit payload.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Closure run with the downloaded byte count. It picks which length to verify, then either
        /// continues to LogDownloadComplete or passes the verification failure through unchanged.
        /// </summary>
        [Serializable]
        internal sealed class VerifyContentLength : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Net.Http.HttpResponseMessage response;
            /// <summary>
            /// A null here means None, so no usable length header was captured for this response.
            /// </summary>
            public FSharpOption<long> headerContentLength;

            [System.Diagnostics.DebuggerNonUserCode]
            internal VerifyContentLength(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, System.Net.Http.HttpResponseMessage response, FSharpOption<long> headerContentLength)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.headerContentLength = headerContentLength;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long downloadedLength)
            {
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> expectedContentLength;
                // F# None is represented as null, so this null test is the Some/None match on the
                // header length.
                if (headerContentLength != null)
                {
                    // With a header length, verifyFile checks against that value; downloadedLength
                    // is not used on this branch and nothing is written to app state here.
                    expectedContentLength = FSharpFunc<long, Guid>.InvokeFast((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>(), headerContentLength.Value, requestGuid);
                }
                else
                {
                    // Without a header length, the received byte count becomes the recorded size.
                    // It is logged and stored under downloaderResources.ContentLengthKey before verifyFile
                    // runs, so the size is kept even if verification then fails.
                    var sizeMetaData = new FSharpMap<string, string>(new DownloadedSizeMetaData(this.requestGuid, downloadedLength, 0, null));
                    // Logs SetAppstateValue with detail "size"; for 5000 received bytes the
                    // metadata map is {"request_guid": guid, "size": "5000"}.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(sizeMetaData), Utilities.LogLevel.Info);
                    // Stores the received length under the same key SetContentLengthState writes,
                    // replacing any earlier entry through AddEntry.
                    appstate.AddEntry(downloaderResources.ContentLengthKey, downloadedLength != null ? downloadedLength is System.IFormattable ? ((System.IFormattable)downloadedLength).ToString(null, CultureInfo.InvariantCulture) : downloadedLength.ToString() : "");

                    // verifyFile is specialised to Unit and cast to a curried long-then-Guid
                    // function; here it checks against the received byte count.
                    expectedContentLength = FSharpFunc<long, Guid>.InvokeFast((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>(), downloadedLength, requestGuid);
                }

                // Bind runs LogDownloadComplete only when the verification result is the success
                // branch; a failure is returned as is and no DownloadComplete event is logged.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(expectedContentLength, new LogDownloadComplete(logAndTrack, defaultMetaData, this.response));
            }
        }
    }
}
