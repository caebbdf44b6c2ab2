/*
 * Runs the final stage of a full, non-resumed download as a chain of F# function objects, each
 * holding one step and building the next inside its own Invoke, linked through
 * Utilities.either.Bind. DeleteBaseDirStep clears the request's base directory and leads into
 * WriteResponseStep. WriteResponseStep saves the response's Content-Length and ETag to the app
 * state store, then writes the body. VerifyFileStep checks the file against a size and ends in
 * LogDownloadCompleteStep, which logs the HTTP status. Every step copies the same captured values
 * (state adapter, resource keys, logger, request Guid, default metadata, response) into its
 * successor, so a new shared value must be added to every constructor along the chain.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using AddOn.Interfaces.V1;
using System.Globalization;

using FSharp.Data;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Security.Cryptography;

using Debug = System.Diagnostics.Debug;


namespace Addon.Common
{
    using LogAndTrackFunc = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;
    using DownloadResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>;
    using MetaData = FSharpOption<FSharpMap<string, string>>;

    public static partial class UtilitiesV4
    {
        internal sealed partial class LogDownloadCompleteStep : FSharpFunc<Unit, DownloadResult>
        {
            /// <summary>
            /// Last step of the chain; it returns the success case holding Unit, which compiled F#
            /// represents as null, so Return is given null.
            /// </summary>
            public override DownloadResult Invoke(Unit unitVar)
            {
                // Log download completion with the response status
                string status = _arg6.StatusCode.ToString().ToLowerInvariant();
                // The detail is the status enum name lowercased, e.g.
                // HttpStatusCode.PartialContent becomes "partialcontent", logged with the default
                // metadata at Info level.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<MetaData, Utilities.LogLevel, Unit>(
                    logAndTrack, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(status), defaultMetaData, Utilities.LogLevel.Info);
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Takes the byte count from the write helper and picks the size that verifyFile checks:
        /// the Content-Length header when the response had one, otherwise the counted bytes.
        /// </summary>
        [Serializable]
        internal sealed class VerifyFileStep : FSharpFunc<long, DownloadResult>
        {
            /// <summary>
            /// State store that receives the counted size under ContentLengthKey when the response
            /// carried no length header.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            /// <summary>
            /// Generic F# function value; Invoke instantiates it at Unit to get a curried
            /// size-then-Guid function.
            /// </summary>
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Identifies the request in every log entry and helper call.
            /// </summary>
            public Guid requestGuid;
            public MetaData defaultMetaData;
            /// <summary>
            /// Response kept only so the final step can log its status.
            /// </summary>
            public HttpResponseMessage _arg6;
            /// <summary>
            /// Content-Length from the response headers as read by WriteResponseStep; None when the
            /// header was absent.
            /// </summary>
            public FSharpOption<long> headerContentLength;

            internal VerifyFileStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage _arg6, FSharpOption<long> headerContentLength)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
                this.headerContentLength = headerContentLength;
            }

            public override DownloadResult Invoke(long bytesWritten)
            {
                // The cast must match the helper's real curried shape, otherwise it throws
                // InvalidCastException before anything is verified.
                var verify = (FSharpFunc<long, FSharpFunc<Guid, DownloadResult>>)verifyFile.Specialize<Unit>();
                DownloadResult verified;

                // Verify file
                if (headerContentLength != null)
                {
                    // The header length wins even when the counts differ: with Content-Length 2000
                    // and 1500 bytes written, verify is called with 2000.
                    verified = FSharpFunc<long, Guid>.InvokeFast(verify, headerContentLength.Value, requestGuid);
                }
                else
                {
                    // With no header, the counted bytes become the recorded size, and they are
                    // logged as size metadata before being stored.
                    var sizeMap = new FSharpMap<string, string>(new DownloadedSizeMetadata(requestGuid, bytesWritten, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<MetaData, Utilities.LogLevel, Unit>(
                        logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), MetaData.Some(sizeMap), Utilities.LogLevel.Info);
                    // Invariant culture keeps the stored text free of group separators, so 1048576
                    // is always written as "1048576".
                    appstate.AddEntry(downloaderResources.ContentLengthKey, bytesWritten.ToString(CultureInfo.InvariantCulture));

                    verified = FSharpFunc<long, Guid>.InvokeFast(verify, bytesWritten, requestGuid);
                }

                // Bind chains the completion log after the verification result.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(verified, new LogDownloadCompleteStep(logAndTrack, defaultMetaData, _arg6));
            }
        }

        /// <summary>
        /// Runs after the base directory step; before writing it records the response's length and
        /// ETag in app state, then binds the write result to VerifyFileStep.
        /// </summary>
        [Serializable]
        internal sealed class WriteResponseStep : FSharpFunc<Unit, DownloadResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage _arg6;

            internal WriteResponseStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage _arg6)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            public override DownloadResult Invoke(Unit unitVar)
            {
                // ContentLength is a nullable long; OfNullable turns it into an option that is
                // both stored here and later handed to VerifyFileStep.
                FSharpOption<long> cachedContentLength = OptionModule.OfNullable<long>(_arg6.Content.Headers.ContentLength);
                // Iterate runs StoreContentLength only when a length was reported. With None nothing happens here.
                OptionModule.Iterate<long>(new StoreContentLength(appstate, downloaderResources, logAndTrack, requestGuid), cachedContentLength);

                // ETag is null when the header is absent; the null-conditional yields a null tag
                // instead of throwing.
                string cachedEtag = _arg6.Headers.ETag?.Tag;

                // Log etag
                if (string.IsNullOrEmpty(cachedEtag))
                {
                    // A missing etag is logged at Info and nothing is written under the etag key.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<MetaData, Utilities.LogLevel, Unit>(
                        logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    // Tag keeps the surrounding quotes but not a W/ weak prefix, and that exact
                    // text is logged and stored.
                    var etagMap = new FSharpMap<string, string>(new EtagMetadata(requestGuid, cachedEtag, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<MetaData, Utilities.LogLevel, Unit>(
                        logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), MetaData.Some(etagMap), Utilities.LogLevel.Info);

                    appstate.AddEntry(downloaderResources.EtagKey, cachedEtag);
                }

                // Specialized at Unit, writeHelper takes the response and request Guid and yields
                // either the number of bytes written or a failure.
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
                // The same header option is passed on, so VerifyFileStep decides on the length
                // seen here rather than reading the headers again.
                return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(
                    FSharpFunc<HttpResponseMessage, Guid>.InvokeFast(write, _arg6, requestGuid),
                    new VerifyFileStep(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, _arg6, cachedContentLength));
            }
        }

        /// <summary>
        /// Opening step of this chain: deletes the request's base directory before any body bytes
        /// are written, then hands over to WriteResponseStep.
        /// </summary>
        [Serializable]
        internal sealed class DeleteBaseDirStep : FSharpFunc<Unit, DownloadResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            /// <summary>
            /// Generic helper that, specialized at Unit, takes the request Guid and returns the
            /// deletion outcome.
            /// </summary>
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage _arg6;

            internal DeleteBaseDirStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage _arg6)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            /// <summary>
            /// Bind gives the deletion result to a WriteResponseStep built fresh from the captured
            /// fields on each invocation.
            /// </summary>
            public override DownloadResult Invoke(Unit unitVar)
            {
                // Delete base directory
                var deleteBaseDir = (FSharpFunc<Guid, DownloadResult>)tryDeleteBaseDir.Specialize<Unit>();
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(
                    deleteBaseDir.Invoke(requestGuid),
                    new WriteResponseStep(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, _arg6));
            }
        }

        [Serializable]
        internal sealed partial class HandleResponseStep : FSharpFunc<HttpResponseMessage, DownloadResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Optional string values carried with the helpers; unlike the long option passed to
            /// VerifyFileStep, these hold text.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;
            public Guid requestGuid;
            public MetaData defaultMetaData;

            /// <summary>
            /// Captures every value the later steps need, including all three generic helpers, so
            /// each can be copied into DeleteBaseDirStep and the steps it builds.
            /// </summary>
            internal HandleResponseStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, MetaData defaultMetaData)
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
            }
        }
    }
}
