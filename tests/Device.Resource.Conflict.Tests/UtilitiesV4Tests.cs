/*
 * Runs the V4 utility layer. Its add-on is an IAddOnV1 identified by Name and an int Id, and its
 * device trees use the V3 types. The constructor posts fresh parameters into the static
 * ParameterStateV4 mailbox before each test, so each test's log and telemetry lines land in its
 * own StringWriter. The Download fixture seeds a JSON app-state with "etag" and "size" entries and
 * writes a prefix of a generated body as the partial file. A LocalHttpServer records requests, so
 * the resume, restart, out-of-range, wrong-size and error cases are checked against the exact
 * requests sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AddOn.Interfaces.V1;
using Addon.Common;
using Addon.Interfaces.V4;
using Host.StandIn;
using IReaverAdapter.V3;
using Microsoft.FSharp.Core;
using static Device.Resource.Conflict.Tests.Choices;

namespace Device.Resource.Conflict.Tests {
  public class V4Addon : IAddOnV1 {
    public string Name => "v4-addon";
    /// <summary>
    /// Log and telemetry lines show this Id after the Name, as in "v4-addon 4".
    /// </summary>
    public int Id => 4;
  }

  /// <summary>Runs after the parallel collections: a test here loads the V1 mailbox too.</summary>
  [CollectionDefinition("V4 mailbox", DisableParallelization = true)]
  public class V4MailboxCollection {
  }

  /// <summary>
  /// Places the class in the non-parallel collection defined above.
  /// </summary>
  [Collection("V4 mailbox")]
  public class UtilitiesV4Tests {
    private static readonly V4Addon Addon = new V4Addon();
    /// <summary>
    /// These are instance fields, and xUnit builds a new instance per test, so each test starts
    /// with an empty writer.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly LoadParametersV4 parameters;

    private const string Translations =
      "[{\"name\":\"Dismiss\",\"translations\":[{\"language\":\"en\",\"subString\":\"Dismiss\"}," +
      "{\"language\":\"fr\",\"subString\":\"Ignorer\"}]}]";

    /// <summary>
    /// Runs before each test. Its Load replaces whatever an earlier test left in the mailbox.
    /// </summary>
    public UtilitiesV4Tests() {
      parameters = new LoadParametersV4(new TextWriterLogger(log), new TextWriterTelemetry(log));
      UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(parameters));
    }

    /// <summary>
    /// null is the F# None for the timeout. Because messages are handled in order, the reply
    /// follows any earlier Loads.
    /// </summary>
    private static FSharpOption<LoadParametersV4> Loaded() =>
      UtilitiesV4.ParameterStateV4.PostAndReply(
        FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, UtilitiesV4.LoadParameterMsgsV4>
          .FromConverter(UtilitiesV4.LoadParameterMsgsV4.NewGetAdapters), null);

    private string[] Lines() => log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The bytes cycle through 0 to 250, so Body(1000) holds 0 at indexes 0, 251, 502 and 753.
    /// </summary>
    private static byte[] Body(int length) => Enumerable.Range(0, length).Select(i => (byte)(i % 251)).ToArray();

    /// <summary>A download folder under temp, its resources (keys "etag" and "size") and the app state.</summary>
    private sealed class Download : IDisposable {
      public readonly TempFolder Temp = new TempFolder();
      public readonly JsonFileAppStateStore AppState;
      public readonly Utilities.ResumeDownloaderResources Resources;
      public string Dest => Resources.DestPath;

      /// <summary>
      /// body is required whenever onDisk is above 0, because its first onDisk bytes become the
      /// partial file. etag and size are seeded only when given.
      /// </summary>
      public Download(string url, string etag = null, string size = null, int onDisk = 0, byte[] body = null) {
        AppState = new JsonFileAppStateStore(Temp.File("appstate.json"));
        Resources = new Utilities.ResumeDownloaderResources(new Uri(url), Temp.File("dl"), Path.Combine(Temp.File("dl"), "file.bin"), "etag", "size", false);
        if (etag != null) AppState.AddEntry("etag", etag);
        if (size != null) AppState.AddEntry("size", size);
        if (onDisk > 0) {
          Directory.CreateDirectory(Temp.File("dl"));
          File.WriteAllBytes(Dest, body.Take(onDisk).ToArray());
        }
      }

      /// <summary>
      /// Returns null when the key is absent, so cleared state compares as null.
      /// </summary>
      public string Entry(string key) => AppState.RequestEntry(key)?.Value;
      public void Dispose() => Temp.Dispose();
    }

    [Fact]
    public void ParameterMailboxRepliesTheLatestLoad() {
      // The mailbox first answers with the parameters the constructor loaded.
      Assert.Same(parameters, Loaded().Value);
      var other = new LoadParametersV4(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null));
      UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(other));
      Assert.Same(other, Loaded().Value);
    }

    [Fact]
    public void LogAndTelemetryReachTheLoadedAdapters() {
      UtilitiesV4.LogAddonV4(Addon, Utilities.LogLevel.Error, "e");
      UtilitiesV4.LogAddonV4(Addon, Utilities.LogLevel.Warn, "w");
      UtilitiesV4.LogAddonV4(Addon, Utilities.LogLevel.Info, "i");
      UtilitiesV4.LogAddonV4(Addon, Utilities.LogLevel.Debug, "d");
      // logMsg writes through the same loaded logger as LogAddonV4.
      UtilitiesV4.logMsg(Addon, Utilities.LogLevel.Warn, "via logMsg");
      UtilitiesV4.TelemetryAddonActionV4(Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("x"), null, Addon);
      Assert.Equal(new[] {
        "log error v4-addon 4: e", "log warn v4-addon 4: w", "log info v4-addon 4: i", "log debug v4-addon 4: d",
        "log warn v4-addon 4: via logMsg", "telemetry action v4-addon 4 download_start Some(x) None"
      }, Lines());
    }

    [Fact]
    public void DeviceTreeEntriesGoThroughV3() {
      // group has no values of its own and nests the tag.
      var tag = new DevicePropertyV3("ServiceTag", new[] { new DevicePropertyValueV3("ABC123") }, new DevicePropertyV3[0]);
      var group = new DevicePropertyV3("System", new DevicePropertyValueV3[0], new[] { tag });
      var child = new DeviceV3(new DeviceV3[0], new[] { group });
      var root = new DeviceV3(new[] { child }, new DevicePropertyV3[0]);
      Assert.Equal(new[] { root, child }, UtilitiesV4.FlattenDeviceTreeV4.Invoke(root));
      Assert.Equal(new[] { group, tag }, UtilitiesV4.FlattenPropertyTreeV4.Invoke(group));
      // The search descends into the child device and then into group's nested properties.
      Assert.Equal("ABC123", UtilitiesV4.FindDeviceTreePropV4.Invoke("ServiceTag").Invoke(root).Value.LocalizedString);
      Assert.Equal("ABC123", UtilitiesV4.GetServiceTagV4.Invoke(FSharpOption<DeviceV3>.Some(root)).Value);
    }

    [Fact]
    public void LocalDestinationPathUsesTheReaverVersion() {
      var path = Success(UtilitiesV4.BuildLocalDestinationPathV1(new ReaverAdapter("en", new Version(4, 2, 17, 1)), "drivers"));
      Assert.EndsWith(Path.Combine("MelvaTo", "17", "drivers"), path);
    }

    [Fact]
    public void AppStateHelpersReadTheV1Entries() {
      using var server = new LocalHttpServer();
      using var temp = new TempFolder();
      var appstate = new JsonFileAppStateStore(temp.File("appstate.json"));
      var url = server.Serve("manifest.json", new byte[10], "\"m1\"");
      // The ETag is fetched before any proxy entries exist.
      Assert.Equal("\"m1\"", Success(UtilitiesV4.ETagRequestV4.Invoke(url).Invoke(appstate)));
      appstate.AddEntry("phobos.proxytype", "Manual");
      appstate.AddEntry("phobos.proxyurl", "http://127.0.0.1");
      appstate.AddEntry("phobos.proxyport", "3128");
      Success(UtilitiesV4.DownloadAllowedV4.Invoke(appstate));
      // The port is stored as the text "3128" and read back as a number.
      Assert.Equal(3128, UtilitiesV4.GetProxySettingsV4.Invoke(appstate).Value.ProxyPort.Value);
      Assert.Equal(3128, UtilitiesV4.CreateWebProxyV4.Invoke(appstate).Value.Address.Port);
    }

    [Fact]
    public void DownloadWithResumeFetchesTheWholeFile() {
      using var server = new LocalHttpServer();
      var body = Body(1000);
      using var dl = new Download(server.Serve("file.bin", body, "\"v1\""));
      // The first run starts from empty state. It sends a single GET with no HEAD, stores the ETag
      // and "1000", and logs download_complete at info.
      Success(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
      Assert.Equal(body, File.ReadAllBytes(dl.Dest));
      Assert.Equal(("\"v1\"", "1000"), (dl.Entry("etag"), dl.Entry("size")));
      Assert.Equal(new[] { "GET /file.bin" }, server.Requests);
      Assert.Contains(Lines(), l => l.StartsWith("log info v4-addon 4: download_complete: ok"));

      // The file on disk now matches the stored size: nothing is fetched again.
      Success(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
      // The second run sends nothing, because the file's length equals the stored size.
      Assert.Single(server.Requests);
    }

    [Fact]
    public void DownloadWithResumeResumesOrClearsTheResumeState() {
      using var server = new LocalHttpServer();
      var body = Body(1000);
      // One server serves every block below, so its request log accumulates and the checks look
      // only at the last requests.
      var url = server.Serve("file.bin", body, "\"v1\"");

      // The HEAD request gives the server's ETag and length: same ETag, longer file, so resume.
      using (var dl = new Download(url, "\"v1\"", "1000", 400, body)) {
        Success(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
        Assert.Equal(body, File.ReadAllBytes(dl.Dest));
        Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin bytes=400-" }, server.Requests.TakeLast(2));
      }

      // The server's ETag differs from the stored one: the download starts over.
      using (var dl = new Download(url, "\"v0\"", "1000", 400, body)) {
        Success(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
        Assert.Equal(body, File.ReadAllBytes(dl.Dest));
        Assert.Equal(("\"v1\"", "GET /file.bin"), (dl.Entry("etag"), server.Requests.Last()));
      }

      // Same ETag and the server's length on disk: no GET, and the missing size is stored.
      using (var dl = new Download(url, "\"v1\"", null, 1000, body)) {
        Success(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
        Assert.Equal(("1000", "HEAD /file.bin"), (dl.Entry("size"), server.Requests.Last()));
      }

      // More on disk than the server has: the range is past the end.
      using (var dl = new Download(url, "\"v1\"", "999", 1200, Body(1200))) {
        Assert.Equal("action: download_complete: requestedrangenotsatisfiable",
                     FailureText(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
        Assert.Equal((null, null), (dl.Entry("etag"), dl.Entry("size")));
        Assert.False(Directory.Exists(dl.Resources.BaseDirPath));
      }

      // The stored full size is wrong: the resumed file fails the size check and is removed.
      using (var dl = new Download(url, "\"v1\"", "1200", 400, body)) {
        Assert.Equal("action: file_write: invalid_size", FailureText(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
        Assert.False(Directory.Exists(dl.Resources.BaseDirPath));
      }

      // With the download flag set to "false", the resume downloader fails with
      // download_not_enabled.
      using (var dl = new Download(url)) {
        dl.AppState.AddEntry("phobos.download", "false");
        Assert.Equal("action: download_not_enabled", FailureText(UtilitiesV4.DownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
      }
    }

    [Fact]
    public void ConditionalDownloadWithResumeUsesTheDefaultHelper() {
      using var server = new LocalHttpServer();
      var body = Body(1000);
      var url = server.Serve("file.bin", body, "\"v1\"");

      // With empty state, the conditional helper fetches the whole file with a plain GET and
      // stores the ETag and the size.
      using (var dl = new Download(url)) {
        Success(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
        Assert.Equal(body, File.ReadAllBytes(dl.Dest));
        Assert.Equal(("\"v1\"", "1000"), (dl.Entry("etag"), dl.Entry("size")));
        Assert.Equal("GET /file.bin", server.Requests.Last());
      }

      // With 400 bytes on disk, the last request is the ranged GET for the rest.
      using (var dl = new Download(url, "\"v1\"", "1000", 400, body)) {
        Success(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
        Assert.Equal(body, File.ReadAllBytes(dl.Dest));
        Assert.Equal("GET /file.bin bytes=400-", server.Requests.Last());
      }

      // The stored size of 999 is below the 1000 bytes on disk, so the range bytes=1000- starts at
      // the body's end and is refused.
      using (var dl = new Download(url, "\"v1\"", "999", 1000, body)) {
        Assert.Equal("action: download_complete: requestedrangenotsatisfiable",
                     FailureText(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
        Assert.Equal((null, null), (dl.Entry("etag"), dl.Entry("size")));
        Assert.False(Directory.Exists(dl.Resources.BaseDirPath));
      }

      using (var dl = new Download(url, "\"v1\"", "1200", 400, body)) {
        Assert.Equal("action: file_write: invalid_size", FailureText(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
        Assert.False(Directory.Exists(dl.Resources.BaseDirPath));
      }

      // Any other status fails with its name and keeps the resume state and the part on disk.
      using (var dl = new Download(server.BaseUrl + "missing", "\"v1\"", "1000", 400, body)) {
        Assert.Equal("action: download_complete: notfound", FailureText(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources)));
        Assert.Equal(("\"v1\"", "1000", 400L), (dl.Entry("etag"), dl.Entry("size"), new FileInfo(dl.Dest).Length));
      }
    }

    [Fact]
    public void ConditionalDownloadRefetchesAFileChangedOnTheServer() {
      using var server = new LocalHttpServer();
      var body = Body(1000);
      // 400 bytes of an old file of the same size under the old ETag: If-Range brings the new one whole.
      using var dl = new Download(server.Serve("file.bin", body, "\"v2\""), "\"v1\"", "1000", 400, new byte[1000]);
      Success(UtilitiesV4.ConditionalDownloadWithResumeV4(Addon, dl.AppState, dl.Resources));
      Assert.Equal(body, File.ReadAllBytes(dl.Dest));
      // The ETag stored afterwards is the server's new one.
      Assert.Equal("\"v2\"", dl.Entry("etag"));
    }

    [Fact]
    public void DownloadManifestReportsThroughTelemetryOrLog() {
      using var server = new LocalHttpServer();
      using var temp = new TempFolder();
      var appstate = new JsonFileAppStateStore(temp.File("appstate.json"));
      var url = server.Serve("manifest.json", Encoding.UTF8.GetBytes("{}"));
      // With the first argument true, the start and completion go to telemetry. With false, on the
      // next call, they go to the log as info lines with the URL, and Lines shows both pairs in
      // call order.
      Assert.Equal("{}", Encoding.UTF8.GetString(Success(UtilitiesV4.DownloadManifestFileV4(true, Addon, new HttpDownloader(), appstate, url))));
      Success(UtilitiesV4.DownloadManifestFileV4(false, Addon, new HttpDownloader(), appstate, url));
      Assert.Equal(new[] {
        $"telemetry action v4-addon 4 download_start Some({url}) None", $"telemetry action v4-addon 4 download_complete Some({url}) None",
        $"log info v4-addon 4: download_start: {url}", $"log info v4-addon 4: download_complete: {url}"
      }, Lines());

      // A bare file name is not an absolute URL and fails parsing. An unserved path fails with the
      // downloading text.
      Assert.Equal("action: parsing: Failed to parse url", FailureText(UtilitiesV4.DownloadManifestFileV4(false, Addon, new HttpDownloader(), appstate, "manifest.json")));
      Assert.Equal("action: failure_service_tag_csv: downloading",
                   FailureText(UtilitiesV4.DownloadManifestFileV4(false, Addon, new HttpDownloader(), appstate, server.BaseUrl + "missing")));
    }

    [Fact]
    public void ServiceTagInCsvSetsTheTargetedKey() {
      using var server = new LocalHttpServer();
      using var temp = new TempFolder();
      var appstate = new JsonFileAppStateStore(temp.File("appstate.json"));
      // The rows end with a CRLF break and a trailing newline.
      var url = server.Serve("tags.csv.gz", Gzip.Compress("ABC123,DEF456\r\nGHI789\n"), "\"t1\"");
      // With the last argument true, the start and completion are sent as telemetry, after an info
      // log line with the CSV URL. Lowercase "def456" still matches.
      Success(UtilitiesV4.ServiceTagInCSVV4(Addon, new HttpDownloader(), appstate, url, "def456", "csv.etag", "csv.targeted", true));
      Assert.Equal("true", appstate.RequestEntry("csv.targeted").Value);
      Assert.Equal("\"t1\"", appstate.RequestEntry("csv.etag").Value);
      Assert.Equal(new[] { $"log info v4-addon 4: CSV URL: {url}", $"telemetry action v4-addon 4 download_start Some({url}) None",
                           $"telemetry action v4-addon 4 download_complete Some({url}) None" }, Lines());

      // Same ETag and a stored match: answered from app state, the list is not fetched again.
      var gets = server.Requests.Count(r => r.StartsWith("GET"));
      // The ETag is unchanged and the flag is stored, so the GET count stays the same.
      Success(UtilitiesV4.ServiceTagInCSVV4(Addon, new HttpDownloader(), appstate, url, "def456", "csv.etag", "csv.targeted", false));
      Assert.Equal(gets, server.Requests.Count(r => r.StartsWith("GET")));

      // Different ETag and flag keys mean there is no stored answer. The tag is absent, so the
      // call fails with not_on_csv and nothing is written under the flag key.
      Assert.Equal("action: failure_service_tag_csv: not_on_csv",
                   FailureText(UtilitiesV4.ServiceTagInCSVV4(Addon, new HttpDownloader(), appstate, url, "XYZ000", "other.etag", "other.targeted", false)));
      Assert.Null(appstate.RequestEntry("other.targeted"));
      // Three bytes that are not gzip data make the call fail at decompressing.
      var bad = server.Serve("bad.gz", new byte[] { 1, 2, 3 }, "\"b1\"");
      Assert.Equal("action: failure_service_tag_csv: decompressing",
                   FailureText(UtilitiesV4.ServiceTagInCSVV4(Addon, new HttpDownloader(), appstate, bad, "ABC123", "bad.etag", "bad.targeted", false)));
    }

    [Fact]
    public void TranslationsFallBackToTheDefaultLanguage() {
      var assembly = new InMemoryAssembly(new Dictionary<string, string> { ["Test.Translation.json"] = Translations });
      Assert.Equal("Ignorer", Success(UtilitiesV4.GetDefaultTranslationV4(Addon, "Dismiss", "fr", "en", assembly)));
      // With V1's mailbox loaded too, the fallback lines still reach the V4 logger.
      UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(new LoadParametersV1(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null))));
      // de is absent for this item, so the call falls back to en.
      Assert.Equal("Dismiss", Success(UtilitiesV4.GetDefaultTranslationV4(Addon, "Dismiss", "de", "en", assembly)));
      var documents = Success(Utilities.LoadJsonTranslationsFromAssembly(assembly));
      Assert.Equal("Dismiss", Success(UtilitiesV4.GetDefaultTranslationFromJsonV4(Addon, "Dismiss", "de", "en", documents)));
      var fallback = new[] { "log warn v4-addon 4: warning: de_Dismiss_missing", "log info v4-addon 4: Attempting to retrieve default language: en" };
      // Each fallback logs the warning and then the info line, so the two de calls give the pair
      // twice. The fr call logged nothing.
      Assert.Equal(fallback.Concat(fallback), Lines());
      // A missing item fails both through the assembly-based helper and through
      // getTranslationFromJson.
      Assert.StartsWith("donottrigger: failure_missing_item", FailureText(UtilitiesV4.GetDefaultTranslationV4(Addon, "Close", "de", "en", assembly)));
      Assert.StartsWith("donottrigger: failure_missing_item", FailureText(UtilitiesV4.getTranslationFromJson(Addon, "Close", "de", "en", documents)));
    }
  }
}
