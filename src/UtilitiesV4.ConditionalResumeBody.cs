using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Tracking happens only when the parameter state replies with adapters. A None reply sends
        /// nothing and raises no error.
        /// </summary>
        public static void Track<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
        {
            FSharpOption<LoadParametersV4> parameters = ParameterStateV4.PostAndReply(
                FuncConvert.FromFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>(rc => LoadParameterMsgsV4.NewGetAdapters(rc)),
                null);
            if (parameters != null)
            {
                ITelemetryAdapterV1 telemetryAdapter = parameters.Value.telemetryAdapter;
                ILoggerAdapterV1 loggerAdapter = parameters.Value.loggerAdapter;
                TrackWithAdapters(telemetryAdapter, loggerAdapter, action, details, metaData, addon);
            }
        }

        /// <summary>
        /// Picks the request type and gates it on the download permission check. Decision order:
        /// unknown remote size means FULL, a stored size equal to the remote size means NO_REQUEST,
        /// a stored header means PARTIAL, and anything else means FULL.
        /// </summary>
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResume<T>(
            T addon,
            IAppStateDataStoreAdapterV1 appstate,
            Utilities.ResumeDownloaderResources downloaderResources,
            UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper,
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction,
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
        {
            logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Info).Invoke("ConditionalDownloadWithResume called with url: " + downloaderResources.RequestUrl.ToString());
            FSharpOption<long> expectedFileSize = mDownLoaderHelper.GetFileSize(downloaderResources.DestPath);
            FSharpOption<string> fileSizeEntry = appstate.RequestEntry(downloaderResources.ContentLengthKey);
            // A stored size that is not a number makes ParseInt64 throw before any request is
            // chosen.
            FSharpOption<long> filesizeIndex = fileSizeEntry == null
                ? null
                : FSharpOption<long>.Some(LanguagePrimitives.ParseInt64(fileSizeEntry.Value));
            FSharpOption<string> headerIndex = appstate.RequestEntry(downloaderResources.EtagKey);

            UtilitiesV1.REQUEST_TYPE requestType;
            // If the remote size can't be read, the sizes can't be compared, so a stored size or
            // header is ignored and a full download is made.
            if (expectedFileSize == null)
            {
                requestType = UtilitiesV1.REQUEST_TYPE.FULL;
            }
            else if (filesizeIndex != null && filesizeIndex.Value == expectedFileSize.Value)
            {
                // nothing to download
                logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(null).Invoke(Utilities.LogLevel.Info);
                requestType = UtilitiesV1.REQUEST_TYPE.NO_REQUEST;
            }
            else if (headerIndex != null)
            {
                // Reaching this branch means the stored size is missing or differs from the remote
                // size, so the stored header and the expected size are passed on for a resumed
                // request.
                requestType = UtilitiesV1.REQUEST_TYPE.NewPARTIAL(headerIndex.Value, expectedFileSize.Value);
            }
            else
            {
                requestType = UtilitiesV1.REQUEST_TYPE.FULL;
            }

            // NO_REQUEST skips the permission check, so an up-to-date file counts as success even
            // when downloads are not allowed.
            FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = requestType.IsNO_REQUEST
                ? FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null)
                : UtilitiesV1.DownloadAllowedV1(appstate);
            if (allowed.IsChoice2Of2)
            {
                return allowed;
            }

            if (requestType.IsNO_REQUEST)
            {
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
            }
            return Utilities.either.Run(new ConditionalDownloadRequest(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, filesizeIndex, requestType));
        }

        /// <summary>
        /// Sends the action to the telemetry adapter under the add-on's Name and Id, the pair logMsg
        /// hands to the logger. The details and metadata options go through unchanged.
        /// </summary>
        internal static void TrackWithAdapters<T>(ITelemetryAdapterV1 telemetry, ILoggerAdapterV1 logger, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
        {
            telemetry.TrackAddonAction((string)((dynamic)addon).Name, (int)((dynamic)addon).Id, action.ToString(), details, metaData);
        }

        /// <summary>
        /// Joins the entries as "key: value" with ";" after the details and "_". For example, "x"
        /// with {a=1, b=2} gives "x_a: 1;b: 2".
        /// </summary>
        public static string TrackDetails(string dets, FSharpMap<string, string> meta)
        {
            string metadata = string.Join(";", meta.Select(kvp => string.Format("{0}: {1}", kvp.Key, kvp.Value)));
            return string.Format("{0}_{1}", dets, metadata);
        }
    }
}
