/*
 * Helpers for an add-on's download path: sending events to telemetry or a logger, building
 * metadata pairs keyed by request GUID and size, creating an HTTP client behind a proxy, and
 * wrapping a completed response as a choice result. logToAdapter asks ParameterStateV1 for the
 * stored load parameters and writes only when a logger adapter comes back. executeTelemetry picks
 * telemetry or logging from the TrackAction flag. Metadata values are formatted with invariant
 * culture so they read the same in every locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;


namespace Addon.Common
{
    public static partial class UtilitiesV1
    {

        /// <summary>
        /// Null becomes an empty string, IFormattable values use invariant culture with the default
        /// format, and anything else falls back to ToString; for example 1.5 gives "1.5" even where
        /// the locale uses a comma.
        /// </summary>
        private static string formatInvariant(object value) {
            if (value == null)  {
                return "";
            }
            IFormattable formattable = value as IFormattable;
            if (formattable != null)  {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        public static void logToAdapter<T>(T addon, Utilities.LogLevel level, string msg) {
            // Requests the load parameters with a GetAdapters message; Map turns a None reply into
            // None and otherwise picks out loggerAdapter.
            FSharpOption<ILoggerAdapterV1> adapter = OptionModule.Map(
                FSharpFunc<LoadParametersV1, ILoggerAdapterV1>.FromConverter(p => p.loggerAdapter),
                ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
                    FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>.FromConverter(rc => LoadParameterMsgs.NewGetAdapters(rc)),
                    null));
            // F# None is represented as null, so this skips logging when no parameters were
            // returned.
            if (adapter != null)  {
                new WriteToLogger<T>(addon, level, msg).Invoke(adapter.Value);
            }
        }

        public static void executeTelemetry<T>(FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<T,Unit>>>> telemetryFunction, T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T,FSharpFunc<Utilities.LogLevel,FSharpFunc<string,Unit>>> logFunction, Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string,string>> metaData, Utilities.LogLevel level) {
            // When TrackAction is set the event goes only to telemetry and nothing is logged;
            // otherwise it goes only to the log function at the given level.
            if (downloaderResources.TrackAction)  {
                // InvokeFast applies the curried telemetry function to all four arguments in one
                // call.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(telemetryFunction, action, description, metaData, addon);
                return;
            }
            // An action with description Some "timeout" gives "<action>: timeout"; with None the
            // message is the formatted action alone.
            string message = description != null ? $"{formatInvariant(action)}: {description.Value}" : formatInvariant(action);
            FSharpFunc<T, Utilities.LogLevel>.InvokeFast(logFunction, addon, level, message);
        }

        public static long parse_size(string value) {
            // Throws on text that is not a number or is out of range rather than returning a
            // default.
            return LanguagePrimitives.ParseInt64(value);
        }

        /// <summary>
        /// Lazily yields one pair; the GUID uses its default hyphenated format.
        /// </summary>
        public static IEnumerable<Tuple<string,string>> request_meta_data(Guid requestGuid) {
            yield return new Tuple<string,string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only the proxy is set; every other handler setting keeps its default.
        /// </summary>
        public static HttpClientHandler create_handler(WebProxy proxy) {
            HttpClientHandler handler = new HttpClientHandler();
            handler.Proxy = proxy;
            return handler;
        }

        /// <summary>
        /// The client owns the handler and disposes it along with itself.
        /// </summary>
        public static HttpClient create_client(HttpClientHandler handler) {
            return new HttpClient(handler);
        }

        /// <summary>
        /// The size is written with invariant culture, so it has no group separators.
        /// </summary>
        public static IEnumerable<Tuple<string,string>> size_meta_data(long size,Guid requestGuid) {
            yield return new Tuple<string,string>("size", size.ToString(CultureInfo.InvariantCulture));
            yield return new Tuple<string,string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
        }
        
        public static IEnumerable<Tuple<string,string>> download_meta_data(Guid requestGuid){
            yield return new Tuple<string,string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
        }
        

        /// <summary>
        /// A finished download is returned as Choice2Of2 carrying a DownloadComplete action whose
        /// description is the lowercased status name, for example HttpStatusCode.OK gives "ok".
        /// </summary>
        public static FSharpChoice<Unit,Utilities.ChoiceMessage> download_complete(HttpResponseMessage response, FSharpOption<FSharpMap<string,string>> metaData) {
            return Utilities.either.ReturnFrom(FSharpChoice<Unit,Utilities.ChoiceMessage>.NewChoice2Of2(
                Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings,FSharpOption<string>,FSharpOption<FSharpMap<string,string>>>(
                    Utilities.AddonActionStrings.DownloadComplete,
                    FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()),
                    metaData))));
        }

    }
}
