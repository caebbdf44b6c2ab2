/*
 * Chains the steps that finish a resumed HTTP download, each step returning an F# Choice whose
 * second case carries a ChoiceOverload failure. TryDeleteDirectoryAndResume compares a stored hash
 * with the current one and then hands off to ReadContentLengthAndWrite. That step parses the
 * cached content length and passes it to WriteFromStreamAndVerifyFile, which runs the write helper
 * and then VerifyFile. VerifyFile runs the verifier and then DownloadComplete logs the status.
 * Each link is joined with either.Bind, so the next step runs from the continuation of the one
 * before, and every step shares the same logger, request guid, metadata and response.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO.Compression;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using FSharp.Data;
using AddOn.Interfaces;
using FSharpx;
using AddOn.Interfaces.V1;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {

        /// <summary>
        /// Last link of the chain: reports the completed download through the curried logger and
        /// yields a Unit success, which F# represents as null.
        /// </summary>
        internal static FSharpChoice<Unit, ChoiceOverload<Unit>> DownloadComplete(
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
            FSharpOption<FSharpMap<string, string>> defaultMetaData,
            HttpResponseMessage response)
        {
           
            // The status enum name is lowercased before logging, so HttpStatusCode.OK becomes "ok"
            // and PartialContent becomes "partialcontent".
            FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(
                logAndTrack,
                AddonActionStrings.DownloadComplete,
                FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()),
                defaultMetaData,
                LogLevel.Info);

            // Return wraps null, meaning F# unit, as the success case, so callers binding on this
            // result receive a plain success.
            return Utilities.either.Return<Unit,ChoiceOverload<Unit>>(null);
        }

        /// <summary>
        /// Runs the verifier on the expected length and the request guid, then continues to
        /// DownloadComplete through either.Bind.
        /// </summary>
        internal static FSharpChoice<Unit, ChoiceOverload<Unit>> VerifyFile(
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
            FSharpTypeFunc verifyFile, 
            Guid requestGuid, 
            FSharpOption<FSharpMap<string, string>> defaultMetaData, 
            HttpResponseMessage response, 
            long contentLength)
        {
            // The generic verifyFile type function is specialized at Unit and cast to a curried
            // long -> Guid -> Choice function before it is invoked. The continuation ignores its
            // Unit argument and only forwards the captured logger, metadata and response.
            return Utilities.either.Bind<Unit, ChoiceOverload<Unit>, Unit>
                    (FSharpFunc<long, Guid>.InvokeFast(
                        (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>(),
                        contentLength, requestGuid), 
                     FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
                        (fs) => DownloadComplete(logAndTrack, defaultMetaData, response))
                    );
        }

        /// <summary>
        /// Writes the response body with the write helper, then verifies the file through
        /// VerifyFile.
        /// </summary>
        internal static FSharpChoice<Unit, ChoiceOverload<Unit>> WriteFromStreamAndVerifyFile(
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
            FSharpTypeFunc writeHelper,
            FSharpTypeFunc verifyFile,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> defaultMetaData,
            HttpResponseMessage response,
            long contentLength)
        {
            // writeHelper is specialized at Unit and called with the response and request guid,
            // producing a Choice of long. The long it yields (fs) is not passed on; VerifyFile
            // receives the contentLength given by the caller.
            return Utilities.either.Bind<long, ChoiceOverload<Unit>, Unit>(
                        FSharpFunc<HttpResponseMessage, Guid>.InvokeFast(
                            (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>(),
                            response, requestGuid),
                        FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
                            (fs) => VerifyFile(logAndTrack,verifyFile, requestGuid,
                                defaultMetaData, response, contentLength))
                    );
        }

        /// <summary>
        /// Turns the cached content-length text into a long and starts the write step with it.
        /// Without a cached value, the chain stops with an early failure.
        /// </summary>
        internal static FSharpChoice<Unit, ChoiceOverload<Unit>> ReadContentLengthAndWrite(
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
            FSharpTypeFunc writeHelper,
            FSharpTypeFunc verifyFile,
            FSharpOption<string> cachedContentLength, 
            Guid requestGuid, 
            FSharpOption<FSharpMap<string, string>> defaultMetaData, 
            HttpResponseMessage response)
        {
            // OptionModule.Map applies parseInt64 only when the option holds a value. For example,
            // Some "1048576" becomes 1048576L and goes on to WriteFromStreamAndVerifyFile, while
            // None becomes the EarlyFailure built here: a FailureAppstate action tagged
            // "content_length_missing" with null (None) metadata. The failure value is built on
            // every call, even when it is not used.
            return Utilities.either.Bind<long, ChoiceOverload<Unit>, Unit>(
                        Utilities.OptionToChoice<ChoiceOverload<Unit>, long>(
                            ChoiceOverload<Unit>.NewEarlyFailure(
                                ChoiceMessage.NewAction(
                                    new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>
                                    (
                                        AddonActionStrings.FailureAppstate,
                                        FSharpOption<string>.Some("content_length_missing"),
                                        null)
                                    )
                                ), 
                                OptionModule.Map(
                                    parseInt64,
                                    cachedContentLength)),
                        FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
                            (fs) => WriteFromStreamAndVerifyFile(logAndTrack,writeHelper,verifyFile, requestGuid, defaultMetaData, response, fs))
                    );

        }
        
        /// <summary>
        /// Clears the old download folder and saved state when the hashes differ, which stops the
        /// chain; otherwise reads the content length, writes and verifies.
        /// </summary>
        internal static FSharpChoice<Unit, ChoiceOverload<Unit>> TryDeleteDirectoryAndResume(
            IAppStateDataStoreAdapterV1 appstate,
            ResumeDownloaderResources downloaderResources,
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
            FSharpTypeFunc writeHelper,
            FSharpTypeFunc tryDeleteBaseDir,
            FSharpTypeFunc verifyFile, 
            FSharpOption<string> cachedContentLength, 
            Guid requestGuid, 
            FSharpOption<FSharpMap<string, string>> defaultMetaData, 
            HttpResponseMessage response,
            string cachedHash,
            string currentHash)
        {
            
            // Runs only when the stored and current hashes differ; string.Equals is ordinal, so a
            // case-only difference also resets. Two nulls count as equal and skip the reset. When
            // they match, a success value is passed on so the content-length read still runs.
            // The reset is validateDownload's mismatch branch: the request guid is never sent, so
            // the server's tag can't hold it.
            return either.Bind<Unit, ChoiceOverload<Unit>, Unit>( 
                    !string.Equals(cachedHash, currentHash)
                        ? either.Run(
                            FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
                                (u) => validateDownload(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response)))
                        : FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice1Of2(null),
                    FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
                        (fs) => ReadContentLengthAndWrite(logAndTrack, writeHelper, verifyFile, cachedContentLength,
                                                          requestGuid, defaultMetaData, response))
                    );

        }

        [Serializable]
        internal sealed partial class CheckResponseEtag : FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// These fields hold the values the string-taking function works with. They mirror
            /// TryDeleteDirectoryAndResume's parameters except the two hashes, and the string
            /// argument takes the place of those.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// This and the two type functions below are generic F# values that are specialized at
            /// Unit before being called.
            /// </summary>
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// The raw header text is kept, and it is parsed only once the chain reaches
            /// ReadContentLengthAndWrite.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// The same guid is passed to both the write helper and the verifier.
            /// </summary>
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// The response is read by the write helper, and its status code is what
            /// DownloadComplete logs.
            /// </summary>
            public HttpResponseMessage response;
        }

    }

}
