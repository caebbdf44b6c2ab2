/*
 * Helpers for a resumable download that chain steps as F# Choice values, where the first case
 * carries the result and ChoiceMessage carries the failure, with either.Bind feeding each result
 * into the next step. WriteAndVerifyDownload writes the response, checks it against the expected
 * size and logs completion. ClearDownloadState drops the resume entries from the appstate and
 * deletes the download directory. StoreFileSize writes a size under the downloadSettings key that
 * ClearDownloadState later removes; FormatSize and SizeMetaData build the text and log fields for
 * it.
 */
using System;
using System.Globalization;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Utilities;
using LogAndTrack = Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>>;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        // remove the resume entries from the appstate and delete the download directory
        internal static FSharpChoice<Unit, ChoiceMessage> ClearDownloadState(
            IAppStateDataStoreAdapterV1 appstate,
            ResumeDownloaderResources downloaderResources,
            IDownloadResumeHelper mDownLoaderHelper,
            LogAndTrack logAndTrack,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
        {
            // Both appstate entries are removed before the directory deletion is tried, so they
            // are gone whatever that deletion returns.
            appstate.RemoveEntry(downloaderResources.uuid);
            appstate.RemoveEntry(downloaderResources.downloadSettings);
            // The deletion result is bound into the function that CompleteDownload builds from the
            // metadata and response.
            return either.Bind<Unit, ChoiceMessage, Unit>(
                mDownLoaderHelper.TryDeleteDirectory(requestGuid, downloaderResources.productDestinationDownloadPath, logAndTrack),
                CompleteDownload(metaData, response));
        }

        // write the response to disk, verify it against the expected size and log the completed download
        internal static FSharpChoice<Unit, ChoiceMessage> WriteAndVerifyDownload(
            ResumeDownloaderResources downloaderResources,
            IDownloadResumeHelper mDownLoaderHelper,
            LogAndTrack logAndTrack,
            FSharpOption<long> expectedFileSize,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
        {
            // The size returned by WriteToDisk starts the chain, but the check below is made
            // against expectedFileSize.
            return either.Bind<long, ChoiceMessage, Unit>(
                mDownLoaderHelper.WriteToDisk(response, downloaderResources.productDestinationDownloadPath, downloaderResources.zipTmpFileName, logAndTrack),
                FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(writtenSize =>
                {
                    // This action message stands for a missing expected size, with
                    // content_length_missing as its detail and no metadata.
                    var contentLengthMissing = ChoiceMessage.NewAction(Tuple.Create(
                        AddonActionStrings.FailureAppstate,
                        FSharpOption<string>.Some("content_length_missing"),
                        FSharpOption<FSharpMap<string, string>>.None));

                    // OptionToChoice turns a None expectedFileSize into the content_length_missing
                    // message; Some(n) passes n on to VerifyFile.
                    return either.Bind<long, ChoiceMessage, Unit>(
                        OptionToChoice<ChoiceMessage, long>(contentLengthMissing, expectedFileSize),
                        FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(fileSize =>
                            either.Bind<Unit, ChoiceMessage, Unit>(
                                mDownLoaderHelper.VerifyFile(fileSize, requestGuid, downloaderResources.productDestinationDownloadPath, downloaderResources.zipTmpFileName, logAndTrack),
                                FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(verified =>
                                {
                                    // InvokeFast applies all four curried arguments of logAndTrack
                                    // at once; the status code is lowercased, so HttpStatusCode.OK
                                    // is logged as "ok".
                                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(
                                        logAndTrack,
                                        AddonActionStrings.DownloadComplete,
                                        FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()),
                                        metaData,
                                        LogLevel.Info);
                                    // Unit is null on the C# side, so this is the success value of
                                    // the chain.
                                    return either.Return<Unit, ChoiceMessage>(null);
                                }))));
                }));
        }

        // metadata logged together with the file size
        internal static FSharpMap<string, string> SizeMetaData(Guid requestGuid, string size)
        {
            // Two fields: the size text and the request GUID in its default hyphenated form.
            return new FSharpMap<string, string>(new[]
            {
                Tuple.Create("size", size),
                Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture))
            });
        }

        // store the file size in the appstate
        internal static Unit StoreFileSize(
            IAppStateDataStoreAdapterV1 appstate,
            ResumeDownloaderResources downloaderResources,
            LogAndTrack logAndTrack,
            FSharpOption<FSharpMap<string, string>> sizeMetaData,
            string size)
        {
            // The log entry names the value "size" and carries the caller's metadata, usually
            // built with SizeMetaData.
            FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(
                logAndTrack,
                AddonActionStrings.SetAppstateValue,
                FSharpOption<string>.Some("size"),
                sizeMetaData,
                LogLevel.Info);
            // The size is kept under the downloadSettings key, the same key ClearDownloadState
            // removes.
            appstate.AddEntry(downloaderResources.downloadSettings, size);
            // Returning null is returning F# unit.
            return null;
        }

        /// <summary>
        /// Turns a byte count into the text form used for the appstate and the log metadata.
        /// </summary>
        internal static string FormatSize(long value)
        {
            // A null format means the general format, and the invariant culture adds no group
            // separators, so 1048576 becomes "1048576" on every machine.
            return value.ToString(null, CultureInfo.InvariantCulture);
        }
    }
}
