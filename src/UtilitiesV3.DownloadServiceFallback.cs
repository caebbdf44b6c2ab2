/*
 * Writes an HTTP download to disk as a chain of FSharpChoice results, recording its size and ETag
 * in app state and verifying the written file. DownloadWithResume forwards every argument
 * unchanged to UtilitiesV6.ResumeDownloader.Download and returns that call's choice. WriteToDisk
 * asks the helper to try deleting a directory for the request. It then reads the response's ETag
 * and Content-Length, stores them through appstate.AddEntry, writes the body via the helper,
 * verifies the file against an expected size and logs completion. Each later step is passed to
 * Utilities.either.Bind as the continuation of the previous step's result.
 */
namespace Addon.Common
{
    using System;
    using System.Globalization;
    using System.Net.Http;
    using FSharp.Data;
    using FSharpx;
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System.Threading;

    public static partial class UtilitiesV3
    {
        #region "Implementation of IDownloadServiceV1v3"

        /// <summary>
        /// using eitherM V and Choice* monads
        /// To download stale content and carry over old content when the downloadservice fails
        /// </summary>
        /// <param name="downloaderHelper"></param>
        /// <param name="httpClient"></param>
        /// <param name="fileName"></param>
        /// <param name="absFullPath"></param>
        /// <param name="appstate"></param>
        /// <param name="url"></param>
        /// <param name="requestGuid"></param>
        /// <param name="sizeHeader"></param>
        /// <param name="quarantinePath"></param>
        /// <param name="downloadedFilesPath"></param>
        /// <param name="logAndTrack"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [Obsolete("Do not use this api directly, use its equivalent in Utilities.ResumeDownloader.Download")]
        public static FSharpChoice<Unit, DownloadServiceError> DownloadWithResume(UtilitiesV1.IDownloadResumeHelper downloaderHelper,
          HttpClient httpClient,
          FilePath fileName,
          FilePath absFullPath,
          IAppStateDataStoreAdapterV1 appstate,
          Uri url,
          Guid requestGuid,
          long? sizeHeader,
          string quarantinePath,
          string downloadedFilesPath,
          Func<Utilities.AddonActionStrings, string, FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit> logAndTrack,
          CancellationToken cancellationToken)
        {
            // Arguments pass through in the same order, and the returned choice reaches the caller
            // unchanged.
            return
            UtilitiesV6.ResumeDownloader.Download(downloaderHelper, httpClient, fileName, absFullPath, appstate, url, requestGuid, sizeHeader,
                 quarantinePath, downloadedFilesPath, logAndTrack, cancellationToken);

        }
        #endregion
        #region private Helpers

        /// <summary>
        /// used to implement content fallback during stale content etc by downloader service
        /// </summary>
        /// <param name="downloaderHelper"></param>
        /// <param name="response"></param>
        /// <param name="appstate"></param>
        /// <param name="url"></param>
        /// <param name="requestGuid"></param>
        /// <param name="sizeHeader"></param>
        /// <param name="metaData"></param>
        /// <param name="downloaderResources"></param>
        /// <param name="logAndTrack"></param>
        /// <returns></returns>
        private static FSharpChoice<Unit, Utilities.ChoiceMessage> WriteToDisk(UtilitiesV1.IDownloadResumeHelper downloaderHelper,
            HttpResponseMessage response,
            IAppStateDataStoreAdapterV1 appstate,
            string url,
            Guid requestGuid,
            long? sizeHeader,
            FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> metaData,
            Utilities.ResumeDownloaderResources downloaderResources,
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
        {
            // Adapts the curried logAndTrack into a four-argument delegate, wrapping the detail
            // string in Some so call sites can pass plain strings; InvokeFast applies all four
            // curried arguments in one call.
            Func<Utilities.AddonActionStrings, string, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit> log =
                (action, detail, data, level) => FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, action, FSharpOption<string>.Some(detail), data, level);

            // Directory cleanup comes first. Everything below sits inside its continuation, so the
            // header reads, app state writes and disk write all depend on what Bind does with the
            // cleanup result.
            return Utilities.either.Bind(downloaderHelper.TryDeleteDirectory(requestGuid, downloaderResources.bjp, logAndTrack),
              FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter
              (_ =>
              {
                  // get size and store if available
                  string etag = null;

                  try
                  {
                      // Any exception here, including one caused by a missing ETag header leaving
                      // Headers.ETag null, is caught and leaves etag as null.
                      var tempEtag = response.Headers.ETag.Tag;
                      // An empty tag counts as absent, so no empty value is ever stored as the
                      // ETag.
                      etag = string.IsNullOrEmpty(tempEtag) ? null : tempEtag;
                  }
                  catch (Exception)
                  {
                      etag = null;
                  }

                  FSharpOption<long> sizeHeadero = null;
                  try
                  {
                      // ContentLength is a nullable long, and OfNullable turns a missing length
                      // into None, which is null in C#. The catch also falls back to None, so
                      // later checks only need a null test.
                      sizeHeadero = OptionModule.OfNullable(response.Content.Headers.ContentLength);
                  }
                  catch (Exception)
                  {
                      sizeHeadero = null;
                  }

                  // Log data exists only when a length is known. For example, Content-Length 2048
                  // gives a map with request_guid and size "2048", while a missing length gives
                  // None. Invariant culture keeps the digits free of culture-specific formatting.
                  FSharpOption<FSharpMap<string, string>> logMetaData =
                    OptionModule.Map
                      (FSharpFunc<string, FSharpMap<string, string>>.FromConverter(size => new FSharpMap<string, string>(new[]
                        {
                          Tuple.Create("request_guid", requestGuid.ToString()),
                          Tuple.Create("size", size)
                        })),
                        OptionModule.Map(FSharpFunc<long, string>.FromConverter(x1 => x1.ToString(CultureInfo.InvariantCulture)), sizeHeadero
                      ));
                  // The lambda runs only when the header gave a size. It logs, then stores the
                  // size string under bjs, and returns null as the F# unit value.
                  OptionModule.Iterate
                      (FSharpFunc<string, Unit>.FromConverter(size =>
                      {
                          log(Utilities.AddonActionStrings.SetAppstateValue, "size", logMetaData, Utilities.LogLevel.Info);
                          appstate.AddEntry(downloaderResources.bjs, size);
                          return null;
                      }),
                          OptionModule.Map(FSharpFunc<long, string>.FromConverter(x => x.ToString(CultureInfo.InvariantCulture)), sizeHeadero));

                  //If the response has an etag, store that in the MetaData table for future usage.
                  if (etag != null)
                  {
                      var value = etag;
                      log(Utilities.AddonActionStrings.SetAppstateValue, "etag", FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new[] { Tuple.Create("request_guid", requestGuid.ToString()), Tuple.Create("etag", value) })), Utilities.LogLevel.Info);
                      // The ETag is stored under bjr only when a non-empty tag was read.
                      appstate.AddEntry(downloaderResources.bjr, value);
                  }
                  else
                  {
                      // A missing ETag is logged at Info level with the caller's metaData and does
                      // not stop the download; processing continues to the disk write.
                      log(Utilities.AddonActionStrings.FailureRetrieveEtag, "missing", metaData, Utilities.LogLevel.Info);
                  }

                  // store the stream and verify the written file
                  return Utilities.either.Bind(downloaderHelper.WriteToDisk(response, downloaderResources.bjp, downloaderResources.bjq, logAndTrack),
                      FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter
                         (written =>
                         {
                             FSharpChoice<Unit, Utilities.ChoiceMessage> verified;
                             // When Content-Length was known, the file is verified against that
                             // header value. Otherwise the byte count that the helper's
                             // WriteToDisk reported is used instead.
                             if (sizeHeadero != null)
                             {
                                 verified = downloaderHelper.VerifyFile(sizeHeadero.Value, requestGuid, downloaderResources.bjp, downloaderResources.bjq, logAndTrack);
                             }
                             else
                             {
                                 // With no header, the written byte count becomes the recorded
                                 // size. For example, 512 bytes written without a Content-Length
                                 // stores "512" under bjs and verifies against 512.
                                 log(Utilities.AddonActionStrings.SetAppstateValue, "size", FSharpOption<FSharpMap<string, string>>.Some(
                                                                                          new FSharpMap<string, string>(new[] {
                                                                                            Tuple.Create("size", written.ToString(CultureInfo.InvariantCulture)),
                                                                                            Tuple.Create("request_guid", requestGuid.ToString())
                                                                                          })), Utilities.LogLevel.Info);
                                 // This fills bjs with the size that the header branch at the
                                 // Iterate call would otherwise have stored, so bjs is set whether
                                 // or not the header was present.
                                 appstate.AddEntry(downloaderResources.bjs, written.ToString(CultureInfo.InvariantCulture));
                                 verified = downloaderHelper.VerifyFile(written, requestGuid, downloaderResources.bjp, downloaderResources.bjq, logAndTrack);
                             }

                             // Completion is logged only inside the continuation of the
                             // verification result, after the file check has run.
                             return Utilities.either.Bind(verified, FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter(_2 =>
                             {
                                 // The detail is the status code's enum name in lower case, such
                                 // as "ok" for HttpStatusCode.OK or "partialcontent" for
                                 // PartialContent.
                                 log(Utilities.AddonActionStrings.DownloadComplete, response.StatusCode.ToString().ToLowerInvariant(), metaData, Utilities.LogLevel.Info);
                                 // null is how C# expresses the F# unit value, so this returns a
                                 // success choice that carries no data.
                                 return Utilities.either.Return<Unit, Utilities.ChoiceMessage>(null);
                             }));
                         }));
              }));
        }

        #endregion private Helpers
    }
}
