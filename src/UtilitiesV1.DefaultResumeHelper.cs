using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Addon.Common
{
  public static partial class UtilitiesV1 {

    public partial class DefaultDownloadResumeHelper : UtilitiesV1.IDownloadResumeHelper {
    // Default IDownloadResumeHelper that validates the downloaded file by comparing the expected
    // file length against that downloaded file's size. If the 2 match, the download is reported
    // as written successfully. If they don't, the directory passed into it that contains the
    // downloaded file is deleted and an invalid size action is returned.
    Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit,Utilities.ChoiceMessage> UtilitiesV1.IDownloadResumeHelper.VerifyFile(long expectedLength,System.Guid guid,
            string baseDir,
            string destPath,
            Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings,Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>,Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string,string>>,Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel,Microsoft.FSharp.Core.Unit>>>>
                logAndTrack) {

      var header = new List<Tuple<string,string>> {
        new Tuple<string,string>("request_guid", guid.ToString())
      };
      // FSharpMap needs a sequence of tuples; the single request_guid entry tags both the
      // file_write success and the delete outcome logs.
      var headerMap = new Microsoft.FSharp.Collections.FSharpMap<string, string>(header);
      var headerMapOpt =
        Microsoft.FSharp.Core.FSharpOption<
          Microsoft.FSharp.Collections.FSharpMap<string, string>
        >.Some(headerMap);

      // FileInfo.Length throws FileNotFoundException if destPath is missing; it is not caught
      // here, so a missing file fails the call instead of returning invalid_size.
      var localDownloadLen = new FileInfo(destPath).Length;
      if (localDownloadLen == expectedLength) {
        Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(
          logAndTrack, Utilities.AddonActionStrings.FileWrite, Microsoft.FSharp.Core.FSharpOption<string>.Some("success"), headerMapOpt,
          Utilities.LogLevel.Info);

        // Choice1Of2 holds F# unit, which is represented as null from C#.
        return
          Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
      }

      // On mismatch the whole baseDir tree is removed, not just destPath, so a resumed download
      // starts from nothing. A failed delete is logged at Error but still falls through to the
      // invalid_size result.
      try {
        Directory.Delete(baseDir, true);
        Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(
          logAndTrack, Utilities.AddonActionStrings.FileDelete, Microsoft.FSharp.Core.FSharpOption<string>.Some("success"), headerMapOpt,
          Utilities.LogLevel.Info);
      } catch(Exception) {
        Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(
          logAndTrack, Utilities.AddonActionStrings.FileDelete, Microsoft.FSharp.Core.FSharpOption<string>.Some("failure"), headerMapOpt,
          Utilities.LogLevel.Error);
      }

      // Sizes use InvariantCulture so telemetry values stay plain digits, e.g. 1048576 rather than
      // a culture-grouped "1,048,576".
      var header2 = new List<Tuple<string,string>> {
        new Tuple<string,string>("expected_size", expectedLength.ToString(CultureInfo.InvariantCulture)),
        new Tuple<string,string>("actual_size", localDownloadLen.ToString(CultureInfo.InvariantCulture)),
        new Tuple<string,string>("request_guid", guid.ToString())
      };
      var headerMap2 = new Microsoft.FSharp.Collections.FSharpMap<string, string>(header2);
      var headerMapOpt2 =
        Microsoft.FSharp.Core.FSharpOption<
          Microsoft.FSharp.Collections.FSharpMap<string, string>
        >.Some(headerMap2);

      // The invalid_size action is returned rather than logged here, so the caller decides how to
      // record it; it carries expected size, actual size and request id.
      return Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(
        Utilities.ChoiceMessage.NewAction(
          new Tuple<Utilities.AddonActionStrings,
                    Microsoft.FSharp.Core.FSharpOption<string>,
                    Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string,string>>>
              (Utilities.AddonActionStrings.FileWrite,
                Microsoft.FSharp.Core.FSharpOption<string>.Some("invalid_size"), headerMapOpt2)));
    }

    // Appends the response body to destPath, creating baseDir first, so a 206 reply continues the
    // partial file and a 200 reply (after the folder was cleared) writes it whole. Returns the
    // number of bytes written; a failure is logged at Error and returned as Except.
    Microsoft.FSharp.Core.FSharpChoice<long,Utilities.ChoiceMessage> UtilitiesV1.IDownloadResumeHelper.WriteToDisk(HttpResponseMessage response,
            string baseDir,
            string destPath,
            Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings,Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>,Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string,string>>,Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel,Microsoft.FSharp.Core.Unit>>>>
                logAndTrack) {
      try {
        Directory.CreateDirectory(baseDir);
        using (var file = new FileStream(destPath, FileMode.Append, FileAccess.Write))
        using (var body = response.Content.ReadAsStream()) {
          long before = file.Length;
          body.CopyTo(file);
          return Microsoft.FSharp.Core.FSharpChoice<long, Utilities.ChoiceMessage>.NewChoice1Of2(file.Length - before);
        }
      } catch(Exception e) {
        Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(
          logAndTrack, Utilities.AddonActionStrings.FileWrite, Microsoft.FSharp.Core.FSharpOption<string>.Some("failure"), null,
          Utilities.LogLevel.Error);
        return Microsoft.FSharp.Core.FSharpChoice<long, Utilities.ChoiceMessage>.NewChoice2Of2(
          Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "WriteToDisk")));
      }
    }

    // The size of the file on disk, or None when there is no file.
    Microsoft.FSharp.Core.FSharpOption<long> UtilitiesV1.IDownloadResumeHelper.GetFileSize(string filePath) {
      return File.Exists(filePath)
        ? Microsoft.FSharp.Core.FSharpOption<long>.Some(new FileInfo(filePath).Length)
        : null;
    }

    // Sends the GET with the headers already set on the client (Range) and returns as
    // soon as the headers arrive, leaving the body to be streamed by WriteToDisk.
    HttpResponseMessage UtilitiesV1.IDownloadResumeHelper.MakeConditionalGetRequest(Uri url, HttpClient clientRequest) {
      return clientRequest.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
    }
    }
  }
}
