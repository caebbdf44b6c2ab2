/*
 * Runs the V2 utility layer against a local HTTP server, a temp folder and a JSON app-state file.
 * A static parameter mailbox holds the logger and telemetry adapters, and Load posts both of them
 * writing to one StringWriter, so a test reads log and telemetry output back as ordered lines. The
 * Download fixture serves a body, can seed a stored ETag, a stored size and a partial file, then
 * runs either the plain or the conditional resume downloader and exposes the request lines the
 * server recorded. Other tests cover the device-tree function values, the proxy and download
 * gates, the manifest and gzip CSV fetches, and translation fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Addon.Common;
using Addon.Interfaces.V2;
using Host.StandIn;
using IReaverAdapter.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Device.Resource.Conflict.Tests.Choices;

namespace Device.Resource.Conflict.Tests {
  /// <summary>The add-on as the V2 helpers read it: an Id and a Version.</summary>
  public class V2Addon {
    public string Id => "v2-addon";
    public int Version => 7;
  }

  /// <summary>
  /// The named xUnit collection runs these tests one at a time. They need that because each Load
  /// replaces the adapters in the single static ParameterStateV2 mailbox, which every logging
  /// helper reads.
  /// </summary>
  [Collection("V2 mailbox")]
  public class UtilitiesV2Tests {
    private static readonly V2Addon Addon = new V2Addon();
    /// <summary>
    /// Ten ASCII bytes. This is why the stored size is "10" after a full download, and why a 4-byte
    /// partial file is resumed with "bytes=4-".
    /// </summary>
    private static readonly byte[] Body = Encoding.ASCII.GetBytes("0123456789");
    /// <summary>
    /// Holds one "Dismiss" item with en and fr strings only, so a request for "de" has to fall back
    /// to the en default.
    /// </summary>
    private const string Translations =
      "[{\"name\":\"Dismiss\",\"translations\":[{\"language\":\"en\",\"subString\":\"Dismiss\"}," +
      "{\"language\":\"fr\",\"subString\":\"Ignorer\"}]}]";

    /// <summary>Loads a logger and a telemetry adapter writing to one StringWriter, as the host would.</summary>
    private static StringWriter Load() {
      // The logger and the telemetry adapter share this writer. Their lines therefore interleave
      // in the order the helpers are called and can be compared as one list.
      var output = new StringWriter();
      UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(
        new LoadParametersV2(new TextWriterLogger(output), new TextWriterTelemetry(output))));
      return output;
    }

    /// <summary>
    /// Asks the mailbox for the loaded parameters. NewGetAdapters is wrapped as the message builder
    /// that receives the reply channel, and null is the F# None for the timeout, so the call waits
    /// for the reply. The mailbox handles messages in order, so the reply reflects every Load
    /// posted before it.
    /// </summary>
    private static FSharpOption<LoadParametersV2> Loaded() =>
      UtilitiesV2.ParameterStateV2.PostAndReply(
        FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>.FromConverter(
          UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters), null);

    /// <summary>
    /// RemoveEmptyEntries drops the empty piece that follows the writer's final newline.
    /// </summary>
    private static string[] Lines(StringWriter output) =>
      output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A download into temp/dl/file.bin with its state under v2.etag and v2.size.</summary>
    private sealed class Download : IDisposable {
      public readonly TempFolder Temp = new TempFolder();
      public readonly LocalHttpServer Server = new LocalHttpServer();
      public readonly JsonFileAppStateStore AppState;
      public readonly Utilities.ResumeDownloaderResources Resources;
      public string Dest => Path.Combine(Temp.File("dl"), "file.bin");

      /// <summary>
      /// etag is the value the server sends, while storedEtag and storedSize, when given, are
      /// seeded as the state an earlier download left. partial writes that many leading bytes of
      /// "0123456789AB" as the file on disk: 4 gives "0123", and 12 gives two bytes more than the
      /// served body.
      /// </summary>
      public Download(string etag, string storedEtag = null, string storedSize = null, int partial = 0) {
        AppState = new JsonFileAppStateStore(Temp.File("state.json"));
        var url = Server.Serve("file.bin", Body, etag);
        Resources = new Utilities.ResumeDownloaderResources(new Uri(url), Temp.File("dl"), Dest, "v2.etag", "v2.size", false);
        if (storedEtag != null) AppState.AddEntry("v2.etag", storedEtag);
        if (storedSize != null) AppState.AddEntry("v2.size", storedSize);
        if (partial > 0) {
          Directory.CreateDirectory(Temp.File("dl"));
          File.WriteAllBytes(Dest, Encoding.ASCII.GetBytes("0123456789AB").Take(partial).ToArray());
        }
      }

      /// <summary>
      /// Both downloaders take the same add-on, store and resources, so each Theory runs one
      /// scenario through either of them.
      /// </summary>
      public FSharpChoice<Unit, Utilities.ChoiceMessage> Run(bool conditional) =>
        conditional
          ? UtilitiesV2.ConditionalDownloadWithResumeV2(Addon, AppState, Resources)
          : UtilitiesV2.DownloadWithResumeV2(Addon, AppState, Resources);

      /// <summary>
      /// Each entry is the method and the path, followed by the Range value when one was sent, e.g.
      /// "GET /file.bin bytes=4-".
      /// </summary>
      public string[] Requests => Server.Requests.ToArray();

      public void Dispose() {
        Server.Dispose();
        Temp.Dispose();
      }
    }

    [Fact]
    public void ParameterMailboxRepliesTheLastLoad() {
      var first = new LoadParametersV2(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null));
      var second = new LoadParametersV2(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null));
      UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(first));
      Assert.Same(first, Loaded().Value);
      // A second Load replaces the first instead of being kept beside it, so the reply is now the
      // second instance.
      UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(second));
      Assert.Same(second, Loaded().Value);
    }

    [Fact]
    public void LogAndTelemetryReachTheLoadedAdapters() {
      var output = Load();
      UtilitiesV2.LogAddonV2(Addon, Utilities.LogLevel.Error, "e");
      UtilitiesV2.LogAddonV2(Addon, Utilities.LogLevel.Warn, "w");
      UtilitiesV2.LogAddonV2(Addon, Utilities.LogLevel.Info, "i");
      UtilitiesV2.LogAddonV2(Addon, Utilities.LogLevel.Debug, "d");
      UtilitiesV2.TelemetryAddonActionV2(Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("details"), null, Addon);
      // Log lines carry the level, the add-on Id and the Version. The telemetry line shows the
      // action string and the details, and the null third argument prints as None.
      Assert.Equal(new[] {
        "log error v2-addon 7: e", "log warn v2-addon 7: w", "log info v2-addon 7: i", "log debug v2-addon 7: d",
        "telemetry event v2-addon download_start details None"
      }, Lines(output));
    }

    [Fact]
    public void DeviceTreeFunctionValuesWalkTheTree() {
      var none = new DevicePropertyV1[0];
      var vendor = new DevicePropertyV1("Vendor", new[] { "Acme" }, none);
      var bios = new DevicePropertyV1("Bios", new[] { "1.0" }, new[] { vendor });
      var child = new DeviceV1(new DeviceV1[0], new[] { new DevicePropertyV1("ServiceTag", new[] { "ABC123" }, none) });
      var root = new DeviceV1(new[] { child }, new[] { bios });
      // Both flatten functions list a node before its descendants: root before child, and Bios
      // before its nested Vendor.
      Assert.Equal(new[] { root, child }, UtilitiesV2.FlattenDeviceTreeV2.Invoke(root));
      Assert.Equal(new[] { bios, vendor }, UtilitiesV2.FlattenPropertyTreeV2.Invoke(bios));
      // The search reaches into nested properties, since Vendor sits under Bios. It returns null,
      // which is F# None, when no property has the name.
      Assert.Equal("Acme", UtilitiesV2.FindDeviceTreePropV2.Invoke("Vendor").Invoke(root).Value);
      Assert.Null(UtilitiesV2.FindDeviceTreePropV2.Invoke("Missing").Invoke(root));
      // The service tag sits on the child device, so the lookup walks below the root. A None
      // device gives None.
      Assert.Equal("ABC123", UtilitiesV2.GetServiceTagV2.Invoke(FSharpOption<DeviceV1>.Some(root)).Value);
      Assert.Null(UtilitiesV2.GetServiceTagV2.Invoke(null));
    }

    [Fact]
    public void LocalDestinationPathUsesTheReaverVersion() {
      var path = Success(UtilitiesV2.BuildLocalDestinationPathV2(new ReaverAdapter("en", new Version(1, 2, 3, 4)), "pkg"));
      Assert.EndsWith(Path.Combine("MelvaTo", "3", "pkg"), path);
      Assert.Equal("action: failure_reaver_adapter: failed_to_retrieve_version",
                   FailureText(UtilitiesV2.BuildLocalDestinationPathV2(new ReaverAdapter("en", null), "pkg")));
    }

    [Fact]
    public void AppStateGatesDownloadsProxyAndETag() {
      using var download = new Download("\"v1\"");
      var appstate = download.AppState;
      var url = download.Resources.RequestUrl.ToString();
      // With no entries in the store, downloads are allowed and no proxy is configured.
      Success(UtilitiesV2.DownloadAllowedV2.Invoke(appstate));
      // The ETag request sends one HEAD and returns the ETag with its quotes.
      Assert.Equal("\"v1\"", Success(UtilitiesV2.ETagRequestV2.Invoke(url).Invoke(appstate)));
      Assert.Null(UtilitiesV2.GetProxySettingsV2.Invoke(appstate));
      Assert.Null(UtilitiesV2.CreateWebProxyV2.Invoke(appstate));
      appstate.AddEntry("phobos.proxytype", "Manual");
      appstate.AddEntry("phobos.proxyurl", "10.0.0.1");
      appstate.AddEntry("phobos.proxyport", "8080");
      Assert.Equal(8080, UtilitiesV2.GetProxySettingsV2.Invoke(appstate).Value.ProxyPort.Value);
      Assert.Equal(new Uri("http://10.0.0.1:8080/"), UtilitiesV2.CreateWebProxyV2.Invoke(appstate).Value.Address);
      // Setting the download flag to "false" makes both the gate and the ETag request fail.
      appstate.AddEntry("phobos.download", "false");
      Assert.Equal("action: download_not_enabled", FailureText(UtilitiesV2.DownloadAllowedV2.Invoke(appstate)));
      Assert.Equal("action: download_not_enabled", FailureText(UtilitiesV2.ETagRequestV2.Invoke(url).Invoke(appstate)));
      // Only the first ETag request reached the server. The gated one sent no HEAD.
      Assert.Equal(new[] { "HEAD /file.bin" }, download.Requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DownloadsFetchTheFileOnceAndRecordItsState(bool conditional) {
      using var download = new Download("\"v1\"");
      // With no stored ETag or size, the first run goes straight to a GET with no HEAD, then
      // stores the ETag and the length, 10.
      Success(download.Run(conditional));
      Assert.Equal(Body, File.ReadAllBytes(download.Dest));
      Assert.Equal("\"v1\"", download.AppState.RequestEntry("v2.etag").Value);
      Assert.Equal("10", download.AppState.RequestEntry("v2.size").Value);
      // The second call finds the whole file on disk and makes no request.
      Success(download.Run(conditional));
      Assert.Equal(new[] { "GET /file.bin" }, download.Requests);
    }

    [Theory]
    [InlineData(true, new[] { "GET /file.bin bytes=4-" })]
    [InlineData(false, new[] { "HEAD /file.bin", "GET /file.bin bytes=4-" })]
    public void DownloadsResumeAPartialFileWithRange(bool conditional, string[] requests) {
      // Load is called so that the info line can be read back.
      var output = Load();
      // The stored ETag matches the server, the stored size is 10 and 4 bytes are on disk, so only
      // bytes 4 to 9 are requested. The plain downloader checks the ETag with a HEAD first, while
      // the conditional one sends only the ranged GET.
      using var download = new Download("\"v1\"", "\"v1\"", "10", 4);
      Success(download.Run(conditional));
      Assert.Equal(Body, File.ReadAllBytes(download.Dest));
      Assert.Equal(requests, download.Requests);
      Assert.Contains("log info v2-addon 7: download_start: get_partial", Lines(output));
    }

    [Theory]
    [InlineData(true, new[] { "GET /file.bin bytes=4-" })]
    [InlineData(false, new[] { "HEAD /file.bin", "GET /file.bin" })]
    public void ResumeWithAChangedETagStartsOver(bool conditional, string[] requests) {
      using var download = new Download("\"new\"", "\"old\"", "10", 4);
      // Replaces the partial "0123" with other bytes of the same length. A matching final file
      // then proves the old part was discarded.
      File.WriteAllText(download.Dest, "OLD ");
      // In the conditional case the single ranged GET still ends with the whole body. In the plain
      // case the HEAD reveals the new ETag, so a full GET follows. Either way the new ETag is
      // stored.
      Success(download.Run(conditional));
      Assert.Equal(Body, File.ReadAllBytes(download.Dest));
      Assert.Equal(requests, download.Requests);
      Assert.Equal("\"new\"", download.AppState.RequestEntry("v2.etag").Value);
    }

    [Theory]
    [InlineData(true, "action: download_complete: requestedrangenotsatisfiable")]
    [InlineData(false, "action: failure_retrieve_etag: mismatch")]
    public void RangePastTheEndClearsTheResumeState(bool conditional, string failure) {
      // Twelve bytes on disk against a 10-byte body give the range "bytes=12-", which starts past
      // the end, so the server refuses it. The two downloaders report this with different failure
      // texts, and both remove the stored ETag and size and delete the download folder.
      using var download = new Download("\"v1\"", "\"v1\"", "20", 12);
      Assert.Equal(failure, FailureText(download.Run(conditional)));
      Assert.Contains("GET /file.bin bytes=12-", download.Requests);
      Assert.Null(download.AppState.RequestEntry("v2.etag"));
      Assert.Null(download.AppState.RequestEntry("v2.size"));
      Assert.False(Directory.Exists(download.Temp.File("dl")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ResumedFileOfTheWrongSizeIsDeleted(bool conditional) {
      // A stored size of 11 against a 10-byte body: the resume adds bytes 4 to 9 for 10 bytes in
      // all. That fails the size check, and the folder is deleted.
      using var download = new Download("\"v1\"", "\"v1\"", "11", 4);
      Assert.Equal("action: file_write: invalid_size", FailureText(download.Run(conditional)));
      Assert.False(Directory.Exists(download.Temp.File("dl")));
    }

    [Fact]
    public void ManifestIsDownloadedThroughTheHostDownloader() {
      var output = Load();
      using var download = new Download("\"m1\"");
      var url = download.Resources.RequestUrl.ToString();
      var downloader = new HttpDownloader();
      // With the first argument true, the start and the completion are reported as telemetry
      // events that carry the URL.
      Assert.Equal(Body, Success(UtilitiesV2.DownloadManifestFileV2(true, Addon, downloader, download.AppState, url)));
      Assert.Equal(new[] { $"telemetry event v2-addon download_start {url} None", $"telemetry event v2-addon download_complete {url} None" },
                   Lines(output));
      // A string that does not parse as a URL fails before any request is made. A URL the server
      // does not serve fails with the downloading text.
      Assert.Equal("action: parsing: Failed to parse url",
                   FailureText(UtilitiesV2.DownloadManifestFileV2(false, Addon, downloader, download.AppState, "no url")));
      Assert.Equal("action: failure_service_tag_csv: downloading",
                   FailureText(UtilitiesV2.DownloadManifestFileV2(false, Addon, downloader, download.AppState, url + ".missing")));
    }

    [Fact]
    public void ServiceTagIsLookedUpOnTheGzipCsv() {
      using var temp = new TempFolder();
      using var server = new LocalHttpServer();
      // A gzip-compressed CSV whose tags are separated by commas and newlines.
      var url = server.Serve("tags.csv.gz", Gzip.Compress("ABC123,DEF456\nGHI789"), "\"c1\"");
      var appstate = new JsonFileAppStateStore(temp.File("state.json"));
      // "abc123" matches "ABC123" despite the case. The match stores "true" under the targeted key
      // and the list's ETag under the ETag key.
      Success(UtilitiesV2.ServiceTagInCSVV2(Addon, new HttpDownloader(), appstate, url, "abc123", "v2.csv", "v2.targeted", false));
      Assert.Equal("true", appstate.RequestEntry("v2.targeted").Value);
      Assert.Equal("\"c1\"", appstate.RequestEntry("v2.csv").Value);
      // With the same ETag and the flag set, the list is not downloaded again.
      Success(UtilitiesV2.ServiceTagInCSVV2(Addon, new HttpDownloader(), appstate, url, "abc123", "v2.csv", "v2.targeted", false));
      // The second call costs only a HEAD, because the ETag is unchanged and the flag is set.
      Assert.Equal(new[] { "HEAD /tags.csv.gz", "GET /tags.csv.gz", "HEAD /tags.csv.gz" }, server.Requests.ToArray());
      // This fresh store has the flag set to "true" but no stored ETag, so the stale flag does not
      // decide. ZZZ999 is not on the list, the call fails, and the flag is removed.
      var other = new JsonFileAppStateStore(temp.File("other.json"));
      other.AddEntry("v2.targeted", "true");
      Assert.Equal("action: failure_service_tag_csv: not_on_csv",
                   FailureText(UtilitiesV2.ServiceTagInCSVV2(Addon, new HttpDownloader(), other, url, "ZZZ999", "v2.csv", "v2.targeted", false)));
      Assert.Null(other.RequestEntry("v2.targeted"));
    }

    [Fact]
    public void TranslationsFallBackToTheDefaultLanguage() {
      var assembly = new InMemoryAssembly(new System.Collections.Generic.Dictionary<string, string> { ["Test.Translation.json"] = Translations });
      // fr exists for the item; de is absent and falls back to en.
      Assert.Equal("Ignorer", Success(UtilitiesV2.GetDefaultTranslationV2(Addon, "Dismiss", "fr", "en", assembly)));
      Assert.Equal("Dismiss", Success(UtilitiesV2.GetDefaultTranslationV2(Addon, "Dismiss", "de", "en", assembly)));
      // The documents are loaded once from the assembly's translation resource and then reused by
      // the FromJson variant.
      var documents = Success(Utilities.LoadJsonTranslationsFromAssembly(assembly));
      // Load comes after the assembly-based calls, so the captured lines are only those of the
      // FromJson fallback: a warning naming the language and the item, then the info line naming
      // the default language.
      var output = Load();
      Assert.Equal("Dismiss", Success(UtilitiesV2.GetDefaultTranslationFromJson(Addon, "Dismiss", "de", "en", documents)));
      Assert.Equal(new[] { "log warn v2-addon 7: warning: de_Dismiss_missing", "log info v2-addon 7: Attempting to retrieve default language: en" },
                   Lines(output));
      // An item that is missing in every language fails with a donottrigger failure.
      Assert.StartsWith("donottrigger: failure_missing_item",
                        FailureText(UtilitiesV2.GetDefaultTranslationFromJson(Addon, "Close", "de", "en", documents)));
    }
  }
}
