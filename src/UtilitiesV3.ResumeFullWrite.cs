/*
 * Finishes a full download after the HTTP response arrives. It records the Content-Length and ETag
 * headers in app state, writes the response body with a supplied writer, checks the written file
 * against an expected length, and logs completion. Each step is an F# closure that carries the
 * same app-state adapter, resources, logger, request GUID, default metadata and response. Steps
 * are chained through Utilities.either.Bind in this order: RetrieveProcessFilesClosure, then the
 * writer, then VerifyWrittenFileClosure, then VerifyFile, then LogDownloadCompleteClosure.
 * EtagMetadataSequence and SizeMetadata build the key/value maps attached to log entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.Globalization;
using System.Net.Http;
using FSharp.Data;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Reflection;
using Microsoft.FSharp.Linq;
using Microsoft.FSharp;

using AddOn.Interfaces.V1;

using static Addon.Common.Utilities;

namespace Addon.Common {
    using DownloadResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>;
    using LogAndTrack = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;

    public static partial class UtilitiesV3 {

        internal sealed partial class EtagMetadataSequence : GeneratedSequenceBase<Tuple<string, string>> {
            /// <summary>
            /// Yields ("request_guid", guid) and then ("etag", s), and then ends; pc goes 0, 1, 2
            /// and 3 is the finished state.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
                // Any pc other than 0 or 1 ends the sequence, so both the finished state and a
                // sequence closed early return 0 with no current item.
                switch (pc) {
                    case 0:
                        pc = 1;
                        // A null format string formats the GUID in the default hyphenated "D"
                        // form, and the invariant culture keeps the text the same on every
                        // machine.
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        pc = 2;
                        current = new Tuple<string, string>("etag", s);
                        return 1;
                    default:
                        pc = 3;
                        current = null;
                        return 0;
                }
            }

            /// <summary>
            /// Setting pc to 3 makes the next GenerateNext fall into the default branch, so a
            /// closed sequence yields nothing more.
            /// </summary>
            public override void Close() {
                pc = 3;
            }

            public override bool CheckClose {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated {
                get { return current; }
            }

            /// <summary>
            /// Returns a new instance starting at pc 0 with the same GUID and etag, so each
            /// enumeration yields both pairs again.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
                return new EtagMetadataSequence(requestGuid, s, 0, null);
            }
        }

        /// <summary>
        /// Yields size before request_guid, the reverse of the etag sequence; the FSharpMap built
        /// from it is keyed, so the order does not matter. With the invariant culture, 1048576
        /// becomes "1048576" with no group separators.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> SizeMetadata(Guid requestGuid, long size) {
            yield return Tuple.Create("size", size.ToString(null, CultureInfo.InvariantCulture));
            yield return Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Applies the curried logger one argument at a time: action, optional value, optional
        /// metadata, then level.
        /// </summary>
        private static void Log(LogAndTrack logAndTrack, AddonActionStrings action, FSharpOption<string> value, FSharpOption<FSharpMap<string, string>> metaData, LogLevel level) {
            logAndTrack.Invoke(action).Invoke(value).Invoke(metaData).Invoke(level);
        }

        private static DownloadResult VerifyFile(FSharpTypeFunc verifyFile, long length, Guid requestGuid) {
            // Specializes the generic type function at Unit and casts it to a length-then-GUID
            // function; a verifier of any other shape throws InvalidCastException here.
            var verify = (FSharpFunc<long, FSharpFunc<Guid, DownloadResult>>)verifyFile.Specialize<Unit>();
            return verify.Invoke(length).Invoke(requestGuid);
        }

        [Serializable]
        internal sealed class LogDownloadCompleteClosure : FSharpFunc<Unit, DownloadResult> {
            /// <summary>
            /// The logger, default metadata and response captured so the final step can report the
            /// response status.
            /// </summary>
            public LogAndTrack logAndTrack;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal LogDownloadCompleteClosure(LogAndTrack logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response) {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override DownloadResult Invoke(Unit _) {
                // The status code name is lower-cased for the log value, so HttpStatusCode.OK is
                // logged as "ok".
                Log(logAndTrack, AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData, LogLevel.Info);
                // Compiled F# represents the Unit value as null, so this wraps unit in the success
                // case of the either result.
                return Utilities.either.Return<Unit, ChoiceOverload<Unit>>(null);
            }
        }

        [Serializable]
        internal sealed class VerifyWrittenFileClosure : FSharpFunc<long, DownloadResult> {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;
            /// <summary>
            /// The length from the Content-Length header, or None when the response had none; it
            /// decides which length the file is checked against.
            /// </summary>
            public FSharpOption<long> headerContentLength;

            internal VerifyWrittenFileClosure(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength) {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.headerContentLength = headerContentLength;
            }

            /// <summary>
            /// When the header gave a length, the file is checked against it and writtenLength is
            /// not used. Otherwise the written length becomes the expected length. Example: no
            /// Content-Length and 5000 bytes written logs size "5000", stores "5000" under
            /// ContentLengthKey, then verifies against 5000.
            /// </summary>
            public override DownloadResult Invoke(long writtenLength) {
                DownloadResult verification;
                // A None FSharpOption is null at runtime, so this null check tests whether the
                // header length was present.
                if (headerContentLength != null) {
                    verification = VerifyFile(verifyFile, headerContentLength.Value, requestGuid);
                } else {
                    var sizeMetadata = new FSharpMap<string, string>(SizeMetadata(requestGuid, writtenLength));
                    Log(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(sizeMetadata), LogLevel.Info);
                    appstate.AddEntry(downloaderResources.ContentLengthKey, writtenLength.ToString(null, CultureInfo.InvariantCulture));
                    verification = VerifyFile(verifyFile, writtenLength, requestGuid);
                }
                // Completion is logged only through this Bind on the verification result, so the
                // log runs as the continuation of a verification.
                return Utilities.either.Bind<Unit, ChoiceOverload<Unit>, Unit>(verification, new LogDownloadCompleteClosure(logAndTrack, defaultMetaData, response));
            }
        }

        [Serializable]
        internal sealed class RetrieveProcessFilesClosure : FSharpFunc<Unit, DownloadResult> {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal RetrieveProcessFilesClosure(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response) {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override DownloadResult Invoke(Unit _) {
                // Content-Length is a nullable long; OfNullable turns it into an option, and
                // Iterate passes it to UtilitiesV4.StoreContentLength only when a value exists.
                var headerContentLength = OptionModule.OfNullable(response.Content.Headers.ContentLength);
                OptionModule.Iterate(new UtilitiesV4.StoreContentLength(appstate, downloaderResources, logAndTrack, requestGuid), headerContentLength);

                // The null-conditional gives null when there is no ETag header, which the check
                // below treats like an empty tag.
                string etag = response.Headers.ETag?.Tag;

                // Attempt to set etag
                if (String.IsNullOrEmpty(etag)) {
                    // A missing or empty etag is logged at Info level and nothing is stored, but
                    // the write still goes ahead.
                    Log(logAndTrack, AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, LogLevel.Info);
                } else {
                    // The log metadata for the stored etag holds both the request GUID and the
                    // etag itself.
                    var etags = new FSharpMap<string, string>(new EtagMetadataSequence(requestGuid, etag, 0, null));
                    var logsEtags = FSharpOption<FSharpMap<string, string>>.Some(etags);
                    Log(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), logsEtags, LogLevel.Info);
                    // The etag is stored exactly as the header's Tag property gives it.
                    appstate.AddEntry(downloaderResources.EtagKey, etag);
                }

                // Writing Resources
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
                // The writer is curried: first the response, then the request GUID. Its success
                // value is the number of bytes written, which the next step receives.
                var written = write.Invoke(response).Invoke(requestGuid);
                // headerContentLength is passed forward so verification can choose between the
                // header length and the written length.
                return Utilities.either.Bind<long, ChoiceOverload<Unit>, Unit>(written, new VerifyWrittenFileClosure(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, response, headerContentLength));
            }
        }

        [Serializable]
        internal sealed partial class ProcessDownloadResponseClosure : FSharpFunc<Unit, DownloadResult> {
            /// <summary>
            /// Holds the same captured values as RetrieveProcessFilesClosure, plus
            /// tryDeleteBaseDir, all set once by the constructor.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal ProcessDownloadResponseClosure(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response) {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
        }
    }
}
