/*
 * Downloads a blob from an absolute URL and returns either its bytes or a ChoiceMessage describing
 * the failure. DownloadBlob parses the URL, then chains steps with Utilities.either.Bind, so each
 * later step runs only if the one before succeeded. It reports download start and completion
 * through ReportDownloadAction, which sends each event to either the telemetry callback or the log
 * callback depending on trackAction.
 */
namespace Addon.Common {
  using System;
  using FSharpx;
  using AddOn.Interfaces.V1;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Collections;
  using Addon.Interfaces.V3;
  
  public static partial class UtilitiesV3
  {
    
    private static
      void
      ReportDownloadAction
      <T>
      (Utilities.AddonActionStrings action,
       bool trackAction,
       T addon,
       string manifestUrl,
       FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string,string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
       FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
    {
        if (trackAction)
        {
            // InvokeFast applies the curried telemetry function to all four arguments in one call;
            // the null stands for F# None.
            FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string,string>>, T, Unit>(telemetryFunction, action, FSharpOption<string>.Some(manifestUrl), null, addon);
        }
        else
        {
            FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, string.Format("{0}: {1}", action.ToString(), manifestUrl));
        }
    }
    
    public static
      FSharpChoice<byte[], Utilities.ChoiceMessage>
      DownloadBlob
      <T>
      (bool trackAction,
       T addon,
       IDownloaderV1 downloader,
       string manifestUrl,
       FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string,string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
       FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
    {
        Uri parsedUri;
        // Only absolute URLs pass here. A relative one such as "files/m.csv" becomes a Parsing
        // message, so nothing is downloaded or reported.
        FSharpChoice<Uri, Utilities.ChoiceMessage> uriChoice = Uri.TryCreate(manifestUrl, UriKind.Absolute, out parsedUri)
          ? FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(parsedUri)
          : FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string,string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
        
        return Utilities.either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(uriChoice, FuncConvert.FromFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>((Uri uri) =>
        {
            // Download start is reported only once the URL has parsed.
            ReportDownloadAction<T>(Utilities.AddonActionStrings.DownloadStart, trackAction, addon, manifestUrl, telemetryFunction, logFunction);
            
            // A result with no value is turned into a FailureServiceTagCsv message with the detail
            // "downloading", which skips the completion step.
            FSharpChoice<byte[], Utilities.ChoiceMessage> downloaded = Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string,string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), downloader.DownloadByteArray(uri));
            
            return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(downloaded, FuncConvert.FromFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>((byte[] data) =>
            {
                // Completion is reported only when bytes arrived, and the data is returned
                // unchanged.
                ReportDownloadAction<T>(Utilities.AddonActionStrings.DownloadComplete, trackAction, addon, manifestUrl, telemetryFunction, logFunction);
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(data);
            }));
        }));
    }
  }
}
