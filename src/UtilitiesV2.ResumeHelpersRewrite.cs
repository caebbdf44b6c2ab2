/*
 * Supports a resumable download. It sends action messages either to telemetry or to a log, builds
 * telemetry metadata pairs, and wraps a proxy in an HttpClient. It also ends a download by
 * clearing stored progress, deleting the working directory and reporting completion. Completion
 * steps are F# functions that return a Choice, chained through Utilities.either so that the
 * completion report follows the directory delete step. Logging reads the logger from the shared
 * ParameterStateV2 agent on every call.
 */
using System.Net.Http;
using System.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        private static void LogMessageV2<T>(T addon, Utilities.LogLevel level, string message)
        {
            // PostAndReply waits for the agent's answer. If no parameters are loaded, the answer
            // is None, so Map and Iterate do nothing and the message is dropped silently.
            var loadParameters = ParameterStateV2.PostAndReply(
                FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>.FromConverter(LoadParameterMsgsV2.NewGetAdapters),
                null);
            var logger = OptionModule.Map(
                FSharpFunc<LoadParametersV2, ILoggerAdapterV1>.FromConverter(loadParameter => loadParameter.ResolvedAdapters.Logger),
                loadParameters);
            OptionModule.Iterate(
                FSharpFunc<ILoggerAdapterV1, Unit>.FromConverter(adapter =>
                {
                    adapter.Log(level, message);
                    // A Unit return value is null in C#, so returning null satisfies the F#
                    // function type.
                    return null;
                }),
                logger);
        }

        public static Action<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel>
            TelemetryAndLogMessageV2<T>(
                T addon,
                Utilities.ResumeDownloaderResources downloaderResources,
                Action<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T> telemetryFunction,
                Func<T, Utilities.LogLevel, Action<string>> logFunction)
        {
            // When TrackAction is true, the call goes only to the telemetry function and nothing
            // is logged. Otherwise the level and message go to the log, and metaData is ignored.
            return (Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level) =>
            {
                if (downloaderResources.TrackAction)
                {
                    telemetryFunction(action, description, metaData, addon);
                    return;
                }

                // FSharpOption None is represented as null, so this null check detects a missing
                // description. For example, action X with Some "retry" gives "X: retry", and with
                // None it gives just "X".
                var message = description != null ? string.Format(CultureInfo.InvariantCulture, "{0}: {1}", action, description.Value) : string.Format(CultureInfo.InvariantCulture, "{0}", action);

                logFunction(addon, level)(message);
            };
        }

        /// <summary>
        /// Exposes F#'s Int64 parser as a delegate, so text that is not a valid integer throws
        /// instead of giving a default.
        /// </summary>
        public static readonly Func<string, long> ConvertStringToLong = LanguagePrimitives.ParseInt64;

        public static IEnumerable<Tuple<string, string>>
            GetDownloadTelemetryMetaData(Guid requestGuid)
        {
            // The default Guid format is lowercase with hyphens, and it is the only pair yielded.
            yield return Tuple.Create("request_guid", string.Format(CultureInfo.InvariantCulture, "{0}", requestGuid));
        }

        /// <summary>
        /// With this constructor the client disposes the handler when it is disposed itself.
        /// </summary>
        public static readonly Func<HttpClientHandler, HttpClient> ConvertHttpClientHandlerWithProxyToHttpClient =
            (x) => new HttpClient(x);

        public static readonly Func<System.Net.WebProxy, HttpClientHandler> ConvertProxyToHttpClientHandlerWithProxy =
            (x) => new HttpClientHandler { Proxy = x };

        public static IEnumerable<Tuple<string, string>>
            GetDownloadTelemetryMetaData(Guid requestGuid, long size)
        {
            // Size comes first, then request_guid. For example, size 1024 gives ("size", "1024").
            yield return Tuple.Create("size", string.Format(CultureInfo.InvariantCulture, "{0}", size));
            yield return Tuple.Create("request_guid", string.Format(CultureInfo.InvariantCulture, "{0}", requestGuid));
        }

        public static FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> CreateSuccessChoiceFromHttpResponseMessageTuple(
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
        {
            // The unit argument is ignored. The result is always Choice2Of2 carrying
            // DownloadComplete and the lowercased status name, so OK becomes "ok" and
            // PartialContent becomes "partialcontent".
            return FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter((arg) => Utilities.either.ReturnFrom(
                FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(
                    Utilities.ChoiceMessage.NewAction(
                        Tuple.Create(
                            Utilities.AddonActionStrings.DownloadComplete,
                            FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()),
                            metaData)))));
        }

        public static FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> FpsResumeDownloadDownloadComplete<T>(
            T addon,
            Utilities.ResumeDownloaderResources downloaderResources,
            UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response,
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
            IAppStateDataStoreAdapterV1 appstate)
        {
            // Nothing runs until the returned function is invoked with unit.
            return FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter(unitVar =>
            {
                // The stored progress and total-length entries are removed before the directory is
                // deleted.
                appstate.RemoveEntry(downloaderResources.AddonProgressKeyName);

                appstate.RemoveEntry(downloaderResources.OriginFileTotalLengthKeyName);

                // Hands the delete result and the completion function to Utilities.either.Bind.
                return Utilities.either.Bind(mDownLoaderHelper.TryDeleteDirectory(
                        requestGuid,
                        downloaderResources.DirectoryPath,
                        logAndTrack),
                    CreateSuccessChoiceFromHttpResponseMessageTuple(
                        metaData,
                        response));
            });
        }
    }
}
