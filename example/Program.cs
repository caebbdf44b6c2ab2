// The start: plays the host's part for the plug-in (notify), and the library's one short example (download).
using System;
using System.IO;
using Addon.Common;
using Addon.Interfaces.V3;
using AddOn.Interfaces.V1;
using Device.Resource.Conflict;
using Host.StandIn;
using IEventDataStoreAdapter.V2;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static class Program {
  public static int Main(string[] args) {
    // The notify command needs the events file, the app-state file and a language, and takes an
    // optional fifth argument as the event to hand to HandleCallbackAsync; any arguments after
    // that are ignored.
    if (args.Length >= 4 && args[0] == "notify") return Notify(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
    // The download command needs exactly three arguments and an absolute URL, so a relative URL
    // falls through to the usage text.
    if (args.Length == 3 && args[0] == "download" && Uri.TryCreate(args[1], UriKind.Absolute, out var url)) return Download(url, args[2]);
    Console.Error.WriteLine("usage: notify <events.json> <appstate.json> <language> [event]");
    Console.Error.WriteLine("       download <url> <folder>");
    // Exit code 2 marks a usage error, kept apart from 1 (download failed) and 0 (success).
    return 2;
  }

  private static int Notify(string eventsPath, string appStatePath, string language, string notificationEvent) {
    var appState = new JsonFileAppStateStore(appStatePath);
    // The app-state and event stores are wrapped in Some because Load declines with
    // "appstate_missing" or "event_datastore_missing" when either is None. The reaver gets a null
    // version, so its GetVersion answers None.
    var parameters = new LoadParametersV3(new TextWriterLogger(Console.Out), new TextWriterTelemetry(Console.Out),
                                          FSharpOption<IAppStateDataStoreAdapterV1>.Some(appState),
                                          FSharpOption<IEventDataStoreAdapterV2>.Some(new JsonFileEventStore(eventsPath)),
                                          new ReaverAdapter(language, null));
    IToolboxCustomNotificationV3 notice = new DeviceResourceConflict.l();
    // Load has to run before the properties are read. Item1 says whether the notice is shown, and
    // Item2 carries either the short description or the reason code it declined.
    var result = notice.Load(parameters);
    Console.WriteLine($"Load: ({result.Item1}, {result.Item2})");
    Console.WriteLine($"Id: {notice.Id}");
    Console.WriteLine($"Version: {notice.Version}");
    Console.WriteLine($"Rank: {notice.Rank}");
    Console.WriteLine($"Level: {notice.Level}");
    Console.WriteLine($"Category: {notice.Category}");
    Console.WriteLine($"Status: {notice.Status}");
    Console.WriteLine($"Title: {notice.Title}");
    Console.WriteLine($"ShortDescription: {notice.ShortDescription}");
    Console.WriteLine($"ToastTitle: {notice.ToastTitle}");
    Console.WriteLine($"ToastDescription: {notice.ToastDescription}");
    Console.WriteLine($"DisplayDate: {notice.DisplayDate:O}");
    // The HTML is written beside the app-state file. GetFullPath makes the printed path absolute,
    // so "appstate.json" given alone still prints a full directory.
    var htmlPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(appStatePath)), "notice.html");
    File.WriteAllText(htmlPath, notice.HTML);
    Console.WriteLine($"HTML: {htmlPath}");
    Console.WriteLine(notice.HTML);
    if (notificationEvent != null) {
      // RunSynchronously blocks until the callback finishes; the two nulls keep the default
      // timeout and cancellation token. Status is printed again because a callback such as
      // "dismiss" changes it.
      FSharpAsync.RunSynchronously(notice.HandleCallbackAsync(notificationEvent, Array.Empty<Tuple<string, string>>()), null, null);
      Console.WriteLine($"Status: {notice.Status}");
    }

    notice.Dispose();
    return 0;
  }

  /// <summary>The add-on on whose behalf the download runs: its Id and Version go to the log and telemetry.</summary>
  public sealed class ExampleAddon {
    public string Id => "Example.Download";
    public int Version => 1;
  }

  /// <summary>
  /// Downloads url into folder under the last segment of the URL path and keeps the resume state in
  /// a JSON file beside the folder. A folder given as "dl/" gives "dl.appstate.json" next to it,
  /// because the trailing separator is trimmed before the suffix is added.
  /// </summary>
  private static int Download(Uri url, string folder) {
    Directory.CreateDirectory(folder);
    var parameters = new LoadParametersV1(new TextWriterLogger(Console.Out), new TextWriterTelemetry(Console.Out));
    // DownloadWithResumeV1 takes no load parameters of its own, so the logger and telemetry reach
    // the V1 utilities through this message, posted first.
    UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(parameters));
    // The download clears the folder when it starts over, so the app state is kept beside it.
    var appState = new JsonFileAppStateStore(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + ".appstate.json");
    // The destination is folder plus the file name of the URL path, for example
    // ".../files/pkg.zip" gives folder/pkg.zip. The two strings are the app-state keys used for
    // the ETag and the size.
    var resources = new Utilities.ResumeDownloaderResources(url, folder, Path.Combine(folder, Path.GetFileName(url.LocalPath)),
                                                            "addon.example.download.etag", "addon.example.download.size", true);
    var result = UtilitiesV1.DownloadWithResumeV1(new ExampleAddon(), appState, resources);
    // Choice1Of2 carries Unit and means the file is complete.
    if (result.IsChoice1Of2) {
      Console.WriteLine($"downloaded: {resources.DestPath}");
      return 0;
    }

    // A result that is not Choice1Of2 is Choice2Of2, so this cast yields the failure message.
    var failure = ((FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2)result).Item;
    // The Except case holds a pair of the exception and a context text; every other case is
    // printed through its own ToString.
    Console.WriteLine(failure is Utilities.ChoiceMessage.Except except ? $"failed: {except.Item.Item2}: {except.Item.Item1.Message}" : $"failed: {failure}");
    return 1;
  }
}
