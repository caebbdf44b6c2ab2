/*
 * Provides F# function objects that are invoked with unit and handle writing a whole HTTP response
 * as a download. Each returns an F# choice of success or a ChoiceOverload failure.
 * FullDownloadWriter captures the app-state store, downloader resources, a curried logging
 * function, generic write and verify helpers, a request id, default log metadata and the response.
 * It records Content-Length and ETag state before handing the write result to a verification step.
 * FullDownloadRestarter captures the same values plus a base-directory deletion helper and a
 * response held in _arg6, all set once in its constructor.
 */
namespace Addon.Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net.Http;
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Core.CompilerServices;
    using static Addon.Common.Utilities;

    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Serializable F# closure from unit to a choice; the constructor only copies its arguments
        /// into fields, and all the work happens in Invoke.
        /// </summary>
        [Serializable]
        internal sealed class FullDownloadWriter : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal FullDownloadWriter(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
                : base()
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // A missing Content-Length becomes None rather than a null long. In that case
                // SetContentLengthState is never called, and the file is verified against the
                // written size instead.
                FSharpOption<long> headerContentLength = OptionModule.OfNullable(this.response.Content.Headers.ContentLength);
                // Iterate runs SetContentLengthState only for Some, so a header of 1048576 reaches
                // it once with 1048576, while an absent header means it never runs.
                OptionModule.Iterate<long>(
                    new SetContentLengthState(this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid),
                    headerContentLength);
                // A null ETag header and an empty tag both lead to the logging branch below, and
                // nothing is stored in appstate in that case.
                var etag = this.response.Headers.ETag == null ? null : this.response.Headers.ETag.Tag;
                if (string.IsNullOrEmpty(etag))
                {
                    // This is only logged at Info level, so a missing ETag does not stop Invoke,
                    // which still goes on to the write.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                        AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"),
                        this.defaultMetaData, LogLevel.Info);
                }
                else
                {
                    // Metadata for this log entry carries the request id and the tag, with 0 and
                    // null passed as fixed values to EtagMetaData.
                    FSharpOption<FSharpMap<string, string>> metaData =
                        FSharpOption<FSharpMap<string, string>>.Some(
                            new FSharpMap<string, string>(new EtagMetaData(this.requestGuid,
                                etag, 0, null)));
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                        AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), metaData, LogLevel.Info);
                    // The tag is stored under EtagKey before the body is written, so it is already
                    // in appstate whatever the write returns; it is kept as
                    // EntityTagHeaderValue.Tag gives it, including its quotes.
                    this.appstate.AddEntry(this.downloaderResources.EtagKey, etag);
                }
                var builder = Utilities.either;
                // The Unit instance of writeHelper must have exactly this curried shape, or the
                // cast throws InvalidCastException.
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)this.writeHelper.Specialize<Unit>();
                // The either builder's Bind links the long produced by the write to
                // VerifyContentLength. That step also receives the header length option computed
                // at the start, so it sees both the written count and the optional expected size.
                return builder.Bind<long, ChoiceOverload<Unit>, Unit>(
                    FSharpFunc<HttpResponseMessage, Guid>.InvokeFast(write, this.response, this.requestGuid),
                    new VerifyContentLength(this.appstate, this.downloaderResources, this.logAndTrack, this.verifyFile, this.requestGuid,
                        this.defaultMetaData, this.response, headerContentLength));
            }
        }

        [Serializable]
        internal sealed partial class FullDownloadRestarter : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            [DebuggerNonUserCode]
            internal FullDownloadRestarter(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
                : base()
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
        }
    }
}
