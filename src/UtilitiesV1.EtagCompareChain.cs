/*
 * Carries a resumable download from its ETag check through to file verification as a chain of F#
 * function objects. Each object builds the next and passes it to Utilities.either.Bind, so a
 * Choice1Of2 success value flows into the next step and a Choice2Of2 early failure built here
 * replaces it. RetrieveEtag reads the server ETag and hands it, with the cached one, to
 * CompareEtag. On a mismatch, ClearDownloadState drops the stored ETag and content-length entries
 * and deletes the request's base directory. ReadContentLength then parses the cached length,
 * WriteResponse writes the body and VerifyDownloadedFile checks the result before
 * LogDownloadComplete runs. The request Guid, default metadata and response are copied forward
 * through each constructor.
 */
using System;
using System.Net.Http;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
    using UnitResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>;
    using MetaData = FSharpOption<FSharpMap<string, string>>;
    using LogAndTrack = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;

    public static partial class UtilitiesV1
    {
        internal sealed partial class ClearDownloadState : FSharpFunc<Unit, UnitResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Generic F# function value; Invoke specializes it at Unit and casts it to a function
            /// from the request Guid to a unit result, so a value of any other shape fails at that
            /// cast.
            /// </summary>
            public FSharpTypeFunc tryDeleteBaseDir;
            public Guid requestGuid;
            /// <summary>
            /// Not used for the clearing itself; it is only handed to FailOnEtagMismatch once the
            /// delete has run.
            /// </summary>
            public MetaData defaultMetaData;

            internal ClearDownloadState(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir, Guid requestGuid, MetaData defaultMetaData)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
            }

            /// <summary>
            /// Both RemoveEntry calls run before the directory delete and do not depend on its
            /// outcome, so a failed delete still leaves no cached ETag or content length in the app
            /// state for this download.
            /// </summary>
            public override UnitResult Invoke(Unit unitVar)
            {
                appstate.RemoveEntry(downloaderResources.EtagKey);
                appstate.RemoveEntry(downloaderResources.ContentLengthKey);
                var deleteBaseDir = (FSharpFunc<Guid, UnitResult>)tryDeleteBaseDir.Specialize<Unit>();
                // After a successful delete, control passes to FailOnEtagMismatch with the
                // default metadata. The delete result decides whether the chain goes on.
                return Utilities.either.Bind(deleteBaseDir.Invoke(requestGuid), new FailOnEtagMismatch(defaultMetaData));
            }
        }

        [Serializable]
        internal sealed class ParseContentLength : FSharpFunc<string, long>
        {
            internal ParseContentLength()
            {
            }

            /// <summary>
            /// LanguagePrimitives.ParseInt64 throws on text that is not a valid 64-bit integer. The
            /// Map call in ReadContentLength does not catch it, so bad cached text raises an
            /// exception instead of becoming an early failure.
            /// </summary>
            public override long Invoke(string value)
            {
                return LanguagePrimitives.ParseInt64(value);
            }
        }

        [Serializable]
        internal sealed class VerifyDownloadedFile : FSharpFunc<long, UnitResult>
        {
            /// <summary>
            /// Curried logger taking an action, optional detail, optional metadata and a level;
            /// here it is only passed on to LogDownloadComplete.
            /// </summary>
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage response;
            /// <summary>
            /// The length parsed from the cached value in ReadContentLength, not the byte count the
            /// write step returns.
            /// </summary>
            public long contentLength;

            internal VerifyDownloadedFile(LogAndTrack logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage response, long contentLength)
            {
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.contentLength = contentLength;
            }

            /// <summary>
            /// Receives the write helper's byte count. The verifier is called with the
            /// contentLength held in this object and the request Guid, and on success
            /// LogDownloadComplete gets the logger, metadata and response.
            /// </summary>
            public override UnitResult Invoke(long writtenBytes)
            {
                // InvokeFast applies the curried two-argument verifier in one call, here as
                // verify(contentLength)(requestGuid).
                var verify = (FSharpFunc<long, FSharpFunc<Guid, UnitResult>>)verifyFile.Specialize<Unit>();
                return Utilities.either.Bind(
                    FSharpFunc<long, Guid>.InvokeFast(verify, contentLength, requestGuid),
                    new LogDownloadComplete(logAndTrack, defaultMetaData, response));
            }
        }

        [Serializable]
        internal sealed class WriteResponse : FSharpFunc<long, UnitResult>
        {
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage response;

            internal WriteResponse(LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// Takes the parsed content length and holds it only for verification. The write helper
            /// is called as write(response)(requestGuid) and yields either a byte count or a
            /// failure.
            /// </summary>
            public override UnitResult Invoke(long contentLength)
            {
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
                return Utilities.either.Bind(
                    FSharpFunc<HttpResponseMessage, Guid>.InvokeFast(write, response, requestGuid),
                    new VerifyDownloadedFile(logAndTrack, verifyFile, requestGuid, defaultMetaData, response, contentLength));
            }
        }

        [Serializable]
        internal sealed class ReadContentLength : FSharpFunc<Unit, UnitResult>
        {
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Stored content length as text; None leads to the content_length_missing failure
            /// before anything is written.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage response;

            internal ReadContentLength(LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override UnitResult Invoke(Unit unitVar)
            {
                // The null metadata is F#'s None for the option, so this failure carries no
                // metadata, while the missing-ETag failure in RetrieveEtag carries
                // defaultMetaData.
                var missingContentLength = Utilities.ChoiceOverload<Unit>.NewEarlyFailure(
                    Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, MetaData>(
                        Utilities.AddonActionStrings.FailureAppstate,
                        FSharpOption<string>.Some("content_length_missing"),
                        null)));
                // OptionModule.Map parses only when a value is present, and OptionToChoice turns
                // Some into success and None into missingContentLength. For example, Some
                // "1048576" becomes 1048576 and goes on to WriteResponse, while None stops here.
                var contentLength = Utilities.OptionToChoice<Utilities.ChoiceOverload<Unit>, long>(
                    missingContentLength,
                    OptionModule.Map(new ParseContentLength(), cachedContentLength));
                return Utilities.either.Bind(
                    contentLength,
                    new WriteResponse(logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
            }
        }

        [Serializable]
        internal sealed class CompareEtag : FSharpFunc<string, UnitResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage response;
            /// <summary>
            /// The ETag the caller passed to RetrieveEtag, compared here with the tag from the
            /// current response.
            /// </summary>
            public string cachedEtag;

            internal CompareEtag(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage response, string cachedEtag)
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
                this.cachedEtag = cachedEtag;
            }

            public override UnitResult Invoke(string serverEtag)
            {
                UnitResult cleared;
                // The static string.Equals compares ordinally and accepts nulls. For example,
                // cached "\"v1\"" against server "\"v2\"" clears state. RetrieveEtag never passes
                // an empty server tag, so a null cachedEtag always counts as a mismatch.
                if (!string.Equals(cachedEtag, serverEtag))
                {
                    // The clearing step runs through Utilities.either.Run, so its result joins the
                    // same success or failure chain as the other steps.
                    cleared = Utilities.either.Run(
                        new ClearDownloadState(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData));
                }
                else
                {
                    // In compiled F#, the unit value is represented by null, so this is a plain
                    // success that skips clearing.
                    cleared = UnitResult.NewChoice1Of2(null);
                }
                // Both branches reach ReadContentLength when clearing succeeds. It uses the
                // cachedContentLength held in this object rather than reading the app state again.
                return Utilities.either.Bind(
                    cleared,
                    new ReadContentLength(logAndTrack, writeHelper, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
            }
        }

        [Serializable]
        internal sealed class RetrieveEtag : FSharpFunc<string, UnitResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public Guid requestGuid;
            public MetaData defaultMetaData;
            public HttpResponseMessage response;

            internal RetrieveEtag(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, MetaData defaultMetaData, HttpResponseMessage response)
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
            /// cachedEtag comes from the caller and is not read from the app state here.
            /// </summary>
            public override UnitResult Invoke(string cachedEtag)
            {
                // Headers.ETag is null when the response has no ETag header.
                var etagHeader = response.Headers.ETag;
                // EntityTagHeaderValue.Tag keeps the surrounding quotes and leaves out any weak
                // prefix, which goes to IsWeak. A weak and a strong tag with the same text
                // therefore compare as equal later.
                string serverEtag = etagHeader == null ? null : etagHeader.Tag;
                FSharpChoice<string, Utilities.ChoiceOverload<Unit>> etag;
                // An absent or empty tag yields FailureRetrieveEtag with detail "missing".
                // CompareEtag never runs, so nothing is cleared or written.
                if (string.IsNullOrEmpty(serverEtag))
                {
                    etag = FSharpChoice<string, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
                        Utilities.ChoiceOverload<Unit>.NewEarlyFailure(
                            Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, MetaData>(
                                Utilities.AddonActionStrings.FailureRetrieveEtag,
                                FSharpOption<string>.Some("missing"),
                                defaultMetaData))));
                }
                else
                {
                    etag = FSharpChoice<string, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(serverEtag);
                }
                return Utilities.either.Bind(
                    etag,
                    new CompareEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response, cachedEtag));
            }
        }
    }
}
