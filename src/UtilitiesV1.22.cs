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
    using static global::Utilities;

    public static partial class UtilitiesV1
    {
        internal sealed partial class awk : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new awk(this.requestGuid, this.etag, 0, null);
            }
        }

        /// <summary>
        /// This is an F# sequence expression compiled to a class. It yields the metadata pairs
        /// logged when the size is stored in the app state.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Closure)]
        [Serializable]
        internal sealed class SizeMetadataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long size;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeMetadataSequence(Guid requestGuid, long size, int pc, Tuple<string, string> current)
                : base()
            {
                this.requestGuid = requestGuid;
                this.size = size;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                // The state machine yields "size" first from state 0, then "request_guid" from
                // state 1, and stops from state 2 on. Any pc value other than 1, 2 or 3 counts as
                // a fresh start. So a sequence built with pc 0 yields both pairs.
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        // The invariant culture is passed for consistency with the size entry.
                        this.current = new Tuple<string, string>("request_guid",
                            this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;

                    case 2:
                    case 3:
                        this.pc = 3;
                        this.current = null;
                        return 0;

                    default:
                        this.pc = 1;
                        // The invariant culture keeps the stored and logged text independent of
                        // the machine's regional settings. For example, 1048576 is written as
                        // "1048576".
                        this.current = new Tuple<string, string>("size",
                            this.size.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
            }

            public override void Close()
            {
                // After Close, state 3 makes every further GenerateNext call return 0, so a closed
                // enumerator yields nothing more.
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
                // Each enumeration gets a new instance at pc 0. That lets the map, or any other
                // consumer, walk the pairs again from the start without sharing this object's
                // position.
                return new SizeMetadataSequence(this.requestGuid, this.size, 0, null);
            }
        }

        /// <summary>
        /// This logs the final HTTP status once the written file has passed verification.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal LogDownloadComplete(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
                : base()
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // The status name is lowercased before logging. For example, OK becomes "ok" and
                // PartialContent becomes "partialcontent".
                var statusCode = this.response.StatusCode;
                FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                    AddonActionStrings.DownloadComplete,
                    FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()),
                    this.defaultMetaData, LogLevel.Info);
                // Logging the status does not affect the result, which is always success.
                return Utilities.either.Return<Unit, ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// This receives the number of bytes written and picks the size to verify against: the
        /// Content-Length header when present, otherwise the written count. It chains the
        /// completion log after a successful check.
        /// </summary>
        [Serializable]
        internal sealed class VerifyWrittenFile : FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> headerContentLength;

            [DebuggerNonUserCode]
            internal VerifyWrittenFile(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
                : base() {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.headerContentLength = headerContentLength;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(long writtenSize)
            {
                var builder = Utilities.either;
                // The type function is instantiated at Unit. The cast must match the curried shape
                // it returns, a long then a Guid, or it throws InvalidCastException at run time.
                var verify = (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>();
                FSharpChoice<Unit, ChoiceOverload<Unit>> verified;
                // When the response carried a Content-Length, verification runs against that
                // header value. This branch does not record the written size.
                if (this.headerContentLength != null)
                {
                    long value = this.headerContentLength.Value;
                    verified = FSharpFunc<long, Guid>.InvokeFast(verify, value, this.requestGuid);
                }
                else
                {
                    // With no Content-Length header, the number of bytes actually written becomes
                    // the recorded size. It is logged with the request id, stored in the app
                    // state, and then used for verification.
                    FSharpOption<FSharpMap<string, string>> metaData =
                        FSharpOption<FSharpMap<string, string>>.Some(
                            new FSharpMap<string, string>(new SizeMetadataSequence(this.requestGuid,
                                writtenSize, 0, null)));
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                        AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), metaData, LogLevel.Info);
                    // The size is stored before verification runs. The entry is therefore present
                    // even when verification then fails.
                    this.appstate.AddEntry(this.downloaderResources.bjs, writtenSize.ToString(null, CultureInfo.InvariantCulture));
                    verified = FSharpFunc<long, Guid>.InvokeFast(verify, writtenSize, this.requestGuid);
                }
                // The completion log is chained after verification, so it runs only when
                // verification produced the success case. A failure passes through unchanged.
                return builder.Bind<Unit, ChoiceOverload<Unit>, Unit>(verified,
                    new LogDownloadComplete(this.logAndTrack, this.defaultMetaData, this.response));
            }
        }

        /// <summary>
        /// This runs the whole download step in order. It records the expected size if the response
        /// gives one, records the etag, writes the body, then verifies and logs completion.
        /// </summary>
        [Serializable]
        internal sealed class awo : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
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
            internal awo(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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
                // A missing Content-Length becomes None rather than a null long. In that case awj
                // is never called, and the file is verified against the written size instead.
                FSharpOption<long> headerContentLength = OptionModule.OfNullable(this.response.Content.Headers.ContentLength);
                OptionModule.Iterate<long>(
                    new awj(this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid),
                    headerContentLength);
                // A response without an ETag header is treated the same as one with an empty tag.
                // Tag is taken as it stands and stored without changes.
                var etag = this.response.Headers.ETag == null ? null : this.response.Headers.ETag.Tag;
                // A missing tag is only logged as a failure. The download still goes on to write
                // and verify, and no etag entry is stored.
                if (string.IsNullOrEmpty(etag))
                {
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                        AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"),
                        this.defaultMetaData, LogLevel.Info);
                }
                else
                {
                    // The metadata carries the request id and the tag, so the stored value can be
                    // traced in the logs.
                    FSharpOption<FSharpMap<string, string>> metaData =
                        FSharpOption<FSharpMap<string, string>>.Some(
                            new FSharpMap<string, string>(new awk(this.requestGuid,
                                etag, 0, null)));
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack,
                        AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), metaData, LogLevel.Info);
                    // The etag is stored before the body is written. It is therefore already in
                    // the app state if writing fails part-way.
                    this.appstate.AddEntry(this.downloaderResources.bjr, etag);
                }
                var builder = Utilities.either;
                // The write helper is instantiated at Unit, like the verify function. It returns
                // the number of bytes written, which flows into VerifyWrittenFile.
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)this.writeHelper.Specialize<Unit>();
                // Verification runs only when the write succeeded. The header length captured
                // above goes with it, so both paths agree on which size is expected.
                return builder.Bind<long, ChoiceOverload<Unit>, Unit>(
                    FSharpFunc<HttpResponseMessage, Guid>.InvokeFast(write, this.response, this.requestGuid),
                    new VerifyWrittenFile(this.appstate, this.downloaderResources, this.logAndTrack, this.verifyFile, this.requestGuid,
                        this.defaultMetaData, this.response, headerContentLength));
            }
        }

        [Serializable]
        internal sealed partial class awp : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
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
            internal awp(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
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
