/*
 * Builds the tail of a resumable download as a chain of F# function objects: write the response to
 * disk, require an expected size, verify the file against it, then log completion with the HTTP
 * status. Each step is a closure class that holds the values later steps need and copies them into
 * the next closure it constructs, so invoking WriteResponseToDisk drives the whole chain. Results
 * travel as FSharpChoice values with a ChoiceMessage on the failure side, and either.Bind joins
 * each step's result to the next closure. Helpers for size and etag metadata, invariant size
 * formatting and storing the content length in app state sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;


namespace Addon.Common
{
    using LogAndTrack = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;

    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Last step of the chain: logs DownloadComplete at Info level with the lowercased response
        /// status, then returns the success side carrying unit.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public LogAndTrack logAndTrack;
            public FSharpOption<FSharpMap<string, string>> metaData;
            /// <summary>
            /// Held only so Invoke can read its status code for the log message.
            /// </summary>
            public HttpResponseMessage response;

            internal LogDownloadComplete(LogAndTrack logAndTrack, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The enum's name is lowercased with invariant rules, so
                // HttpStatusCode.PartialContent gives "partialcontent" and OK gives "ok"; a
                // numeric code with no named member prints as its digits.
                string status = response.StatusCode.ToString().ToLowerInvariant();
                // Applies the curried four-argument logger to action, message, metadata and level
                // in a single call.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(
                    logAndTrack,
                    Utilities.AddonActionStrings.DownloadComplete,
                    FSharpOption<string>.Some(status),
                    metaData,
                    Utilities.LogLevel.Info);
                // Unit is represented by null, so this is a success carrying no value.
                return Utilities.either.Return<Unit, Utilities.ChoiceMessage>(null);
            }
        }

        /// <summary>
        /// Takes the expected size once it is known to exist and has the helper verify the file at
        /// the base and destination paths against it. The verification result is bound to
        /// LogDownloadComplete.
        /// </summary>
        [Serializable]
        internal sealed class VerifyAgainstExpectedSize : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public LogAndTrack logAndTrack;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public HttpResponseMessage response;

            internal VerifyAgainstExpectedSize(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, LogAndTrack logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            /// <summary>
            /// The helper gets the size, request id, both paths and the logger; the completion
            /// closure receives the same logger and metadata used for the rest of the download.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(long expectedSize)
            {
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, Unit>(
                    mDownLoaderHelper.VerifyFile(expectedSize, requestGuid, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack),
                    new LogDownloadComplete(logAndTrack, metaData, response));
            }
        }

        /// <summary>
        /// Turns the optional expected size into a choice and continues to verification. When no
        /// size is present, the failure side carries a FailureAppstate action tagged
        /// "content_length_missing".
        /// </summary>
        [Serializable]
        internal sealed class RequireExpectedFileSize : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public LogAndTrack logAndTrack;
            public FSharpOption<long> expectedFileSize;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public HttpResponseMessage response;

            internal RequireExpectedFileSize(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, LogAndTrack logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(long bytesWritten)
            {
                // Built on every call even when a size is present; its metadata slot is null,
                // which is how F# represents None.
                var missingLength = Utilities.ChoiceMessage.NewAction(
                    new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                        Utilities.AddonActionStrings.FailureAppstate,
                        FSharpOption<string>.Some("content_length_missing"),
                        null));
                // OptionToChoice yields the size for Some and missingLength for None, and Bind
                // hands the size to VerifyAgainstExpectedSize.
                return Utilities.either.Bind<long, Utilities.ChoiceMessage, Unit>(
                    Utilities.OptionToChoice<Utilities.ChoiceMessage, long>(missingLength, expectedFileSize),
                    new VerifyAgainstExpectedSize(downloaderResources, mDownLoaderHelper, logAndTrack, requestGuid, metaData, response));
            }
        }

        /// <summary>
        /// Entry point of the chain: invoking it with unit writes the response body under the
        /// resource paths, then binds the resulting byte count to RequireExpectedFileSize. Every
        /// other captured value is copied forward unchanged.
        /// </summary>
        [Serializable]
        internal sealed class WriteResponseToDisk : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public LogAndTrack logAndTrack;
            /// <summary>
            /// Not read here; carried forward so RequireExpectedFileSize can insist on it.
            /// </summary>
            public FSharpOption<long> expectedFileSize;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public HttpResponseMessage response;

            internal WriteResponseToDisk(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, LogAndTrack logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                return Utilities.either.Bind<long, Utilities.ChoiceMessage, Unit>(
                    mDownLoaderHelper.WriteToDisk(response, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack),
                    new RequireExpectedFileSize(downloaderResources, mDownLoaderHelper, logAndTrack, expectedFileSize, requestGuid, metaData, response));
            }
        }

        /// <summary>
        /// Lazily yields the size entry, then the request id. The Guid uses its default hyphenated
        /// 8-4-4-4-12 form, which the culture argument does not change.
        /// </summary>
        internal static IEnumerable<Tuple<string, string>> SizeMetaDataEntries(Guid requestGuid, string size)
        {
            yield return new Tuple<string, string>("size", size);
            yield return new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Maps a size string to an F# map with keys "size" and "request_guid" for the captured
        /// request. FSharpMap is ordered by key, so the order in which entries are yielded has no
        /// effect on the result.
        /// </summary>
        [Serializable]
        internal sealed class BuildSizeMetaData : FSharpFunc<string, FSharpMap<string, string>>
        {
            public Guid requestGuid;

            internal BuildSizeMetaData(Guid requestGuid)
            {
                this.requestGuid = requestGuid;
            }

            public override FSharpMap<string, string> Invoke(string size)
            {
                return new FSharpMap<string, string>(SizeMetaDataEntries(requestGuid, size));
            }
        }

        /// <summary>
        /// Formats with the invariant culture so the text does not depend on the current culture;
        /// 1048576 becomes "1048576".
        /// </summary>
        [Serializable]
        internal sealed class FormatFileSize : FSharpFunc<long, string>
        {
            internal FormatFileSize()
            {
            }

            public override string Invoke(long value)
            {
                return value.ToString(null, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Logs a SetAppstateValue action for "size" with the given metadata, then records the size
        /// string under the resource's content-length key. Logging happens before the entry is
        /// added.
        /// </summary>
        [Serializable]
        internal sealed class StoreSizeInAppState : FSharpFunc<string, Unit>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            /// <summary>
            /// Sent only to the log; the value stored in app state is the size string itself.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> sizeMetaData;

            internal StoreSizeInAppState(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack, FSharpOption<FSharpMap<string, string>> sizeMetaData)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.sizeMetaData = sizeMetaData;
            }

            public override Unit Invoke(string size)
            {
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(
                    logAndTrack,
                    Utilities.AddonActionStrings.SetAppstateValue,
                    FSharpOption<string>.Some("size"),
                    sizeMetaData,
                    Utilities.LogLevel.Info);
                appstate.AddEntry(downloaderResources.ContentLengthKey, size);
                // Null is the unit value F# expects as this function's result.
                return null;
            }
        }

        /// <summary>
        /// Same invariant formatting as FormatFileSize, declared as its own function object type.
        /// </summary>
        [Serializable]
        internal sealed class FormatContentLength : FSharpFunc<long, string>
        {
            internal FormatContentLength()
            {
            }

            public override string Invoke(long value)
            {
                return value.ToString(null, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Same shape as SizeMetaDataEntries but pairs the request id with an etag instead of a
        /// size.
        /// </summary>
        internal static IEnumerable<Tuple<string, string>> EtagMetaDataEntries(Guid requestGuid, string etag)
        {
            yield return new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
            yield return new Tuple<string, string>("etag", etag);
        }
    }
}
