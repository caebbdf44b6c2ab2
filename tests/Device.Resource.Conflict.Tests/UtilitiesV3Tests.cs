/*
 * Runs the V3 utility layer against a local HTTP server, temp folders and JSON app-state stores.
 * Load posts V3 parameters into the static ParameterStateV3 mailbox that the logging helpers read;
 * these hold a logger and a telemetry adapter sharing one StringWriter, plus a reaver adapter. The
 * tests build device trees through small helpers. They run the resume downloader through full,
 * resumed, restarted, out-of-range and wrong-size cases by seeding stored ETag and length entries
 * and a partial file. They also check manifest fetches, the gzip service-tag CSV and translation
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AddOn.Interfaces.V1;
using Addon.Common;
using Addon.Interfaces.V3;
using Host.StandIn;
using IReaverAdapter.V3;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Device.Resource.Conflict.Tests.Choices;

namespace Device.Resource.Conflict.Tests {
  /// <summary>The add-on as the host sees it: the V3 helpers read its Id and Version.</summary>
  public sealed class V3Addon {
    public string Id => "v3-addon";
    public int Version => 7;
  }

  /// <summary>
  /// The named collection runs these tests one at a time, because each Load replaces the adapters
  /// in the shared static mailbox.
  /// </summary>
  [Collection("V3 mailbox")]
  public class UtilitiesV3Tests {
    private static readonly V3Addon Addon = new V3Addon();

    private static StringWriter Load() {
      var output = new StringWriter();
      // The two nulls are passed through as given. The reaver adapter reports version 1.2.3.4.
      var parameters = new LoadParametersV3(new TextWriterLogger(output), new TextWriterTelemetry(output), null, null,
                                            new ReaverAdapter("en", new Version(1, 2, 3, 4)));
      UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(parameters));
      return output;
    }

    private static DeviceV3 Device(IEnumerable<DeviceV3> children, params DevicePropertyV3[] properties) =>
      new DeviceV3(children, properties);

    /// <summary>
    /// Each property gets exactly one value, plus any nested properties.
    /// </summary>
    private static DevicePropertyV3 Property(string key, string value, params DevicePropertyV3[] nested) =>
      new DevicePropertyV3(key, new[] { new DevicePropertyValueV3(value) }, nested);

    /// <summary>
    /// The resume state lives under "dl.etag" and "dl.length", and the file lives at dl/file.bin in
    /// the temp folder.
    /// </summary>
    private static Utilities.ResumeDownloaderResources Resources(TempFolder folder, string url) =>
      new Utilities.ResumeDownloaderResources(new Uri(url), folder.File("dl"), Path.Combine(folder.File("dl"), "file.bin"),
                                              "dl.etag", "dl.length", false);

    [Fact]
    public void ParameterMailboxRepliesTheLoadedParameters() {
      var parameters = new LoadParametersV3(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null),
                                            null, null, null);
      UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(parameters));
      // null is the F# None for the timeout, so PostAndReply waits. The reply comes after the Load
      // above has been handled.
      var reply = UtilitiesV3.ParameterStateV3.PostAndReply(
        FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, UtilitiesV3.LoadParameterMsgsV3>.FromConverter(
          UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters), null);
      Assert.Same(parameters, reply.Value);
    }

    [Fact]
    public void LogAndTelemetryReachTheLoadedAdapters() {
      var output = Load();
      UtilitiesV3.LogAddonV3(Addon, Utilities.LogLevel.Warn, "careful");
      UtilitiesV3.LogAddonV3(Addon, Utilities.LogLevel.Debug, "detail");
      UtilitiesV3.TelemetryAddonActionV3(Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("x"), null, Addon);
      // V3 telemetry lines show the action, the Id and the Version, the details as Some(x), and
      // the null argument as None.
      Assert.Equal(new[] { "log warn v3-addon 7: careful", "log debug v3-addon 7: detail",
                           "telemetry action v3-addon 7 download_start Some(x) None" },
                   output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void DeviceTreeQueriesSearchOwnPropertiesBeforeChildren() {
      // The root's Model property holds ServiceTag as a nested property. The grandchild has a
      // lowercase "model" property of its own.
      var model = Property("Model", "XPS", Property("ServiceTag", "ABC123"));
      var grandchild = Device(Array.Empty<DeviceV3>(), Property("model", "inner"));
      var child = Device(new[] { grandchild }, Property("BIOS", "1.0"));
      var root = Device(new[] { child }, model);
      // Devices are listed depth first, each parent before its children.
      Assert.Equal(new[] { root, child, grandchild }, UtilitiesV3.FlattenDeviceTreeV3(root));
      Assert.Equal(2, UtilitiesV3.FlattenPropertyTreeV3(model).Length);
      // " bios" finds "BIOS", so the key is matched ignoring case and surrounding spaces.
      Assert.Equal("1.0", UtilitiesV3.FindDeviceTreePropV3(" bios", root).Value.LocalizedString);
      // The root's own "Model" wins over the grandchild's "model", giving "XPS" and not "inner".
      Assert.Equal("XPS", UtilitiesV3.FindDeviceTreePropStringV3("MODEL", root).Value);
      Assert.Null(UtilitiesV3.FindDeviceTreePropV3("missing", root));
      // Only one match comes back, even though the grandchild also carries a "model" property.
      Assert.Single(UtilitiesV3.FindDeviceTreePropsV3("model", root));
      // The tag is found nested under the root's Model property.
      Assert.Equal("ABC123", UtilitiesV3.GetServiceTagV3(FSharpOption<DeviceV3>.Some(root)).Value);
      Assert.Null(UtilitiesV3.GetServiceTagV3(null));
    }

    [Fact]
    public void LocalDestinationPathUsesTheReaverVersion() {
      Assert.EndsWith(Path.Combine("MelvaTo", "3", "cache"),
                      Success(UtilitiesV3.BuildLocalDestinationPathV3(new ReaverAdapter("en", new Version(1, 2, 3, 4)), "cache")));
    }

    [Fact]
    public void AppStateHelpersReadTheStoreAndTheServer() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var url = server.Serve("manifest.xml", Encoding.UTF8.GetBytes("<m/>"), "\"m1\"");
      // An empty store allows downloads, and the ETag request returns the served ETag with its
      // quotes.
      Success(UtilitiesV3.DownloadAllowedV3(appstate));
      Assert.Equal("\"m1\"", Success(UtilitiesV3.ETagRequestV3(url, appstate)));
      // The proxy type is lower case here and the URL already has its scheme. The resulting proxy
      // uses the stored port, 8080.
      appstate.AddEntry("phobos.proxytype", "manual");
      appstate.AddEntry("phobos.proxyurl", "http://proxy.local");
      appstate.AddEntry("phobos.proxyport", "8080");
      Assert.NotNull(UtilitiesV3.GetProxySettingsV3(appstate));
      Assert.Equal(8080, UtilitiesV3.CreateWebProxyV3(appstate).Value.Address.Port);
    }

    [Fact]
    public void DownloadWithResumeFetchesTheWholeFileAndStoresItsState() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("0123456789");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"a\""));
      // The first call has no state, so it downloads the whole file and stores ETag "a" and length
      // 10.
      Success(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      Assert.Equal("\"a\"", appstate.RequestEntry("dl.etag").Value);
      Assert.Equal("10", appstate.RequestEntry("dl.length").Value);
      // Stored length equal to the file on disk: nothing more is requested.
      var before = server.Requests.Count;
      Success(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources));
      Assert.Equal(before, server.Requests.Count);
    }

    [Fact]
    public void DownloadWithResumeResumesRestartsOrFails() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("0123456789");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"a\""));
      // Seeds one scenario. It recreates the folder, since an earlier case deletes it, writes the
      // content and stores the ETag and length. It then empties the server's request log so that
      // each scenario's requests are compared on their own.
      void Partial(string content, string etag, string length) {
        Directory.CreateDirectory(resources.BaseDirPath);
        File.WriteAllText(resources.DestPath, content);
        appstate.AddEntry("dl.etag", etag);
        appstate.AddEntry("dl.length", length);
        while (server.Requests.TryDequeue(out _)) { }
      }

      // Same ETag on the server: only the rest is asked for, with a Range.
      Partial("0123", "\"a\"", "10");
      Success(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      // The HEAD confirms "a", and "0123" is 4 bytes long, so the GET asks for bytes=4-.
      Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin bytes=4-" }, server.Requests.ToArray());

      // Another ETag on the server: the partial file is dropped and the whole file fetched.
      Partial("xxxx", "\"old\"", "10");
      Success(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      // The stored "old" differs from "a", so no range is sent and the stored ETag is updated.
      Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin" }, server.Requests.ToArray());
      Assert.Equal("\"a\"", appstate.RequestEntry("dl.etag").Value);

      // Partial file longer than the server's: 416 clears the state and the folder.
      Partial("0123456789ABCD", "\"a\"", "20");
      // Fourteen bytes on disk against a 10-byte body give the range bytes=14-, which the server
      // refuses. The stored ETag is removed and the folder is deleted.
      Assert.Equal("action: download_complete: requestedrangenotsatisfiable",
                   FailureText(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources)));
      Assert.Null(appstate.RequestEntry("dl.etag"));
      Assert.False(Directory.Exists(resources.BaseDirPath));

      // Stored length that the finished file does not reach: size check fails, folder deleted.
      Partial("0123", "\"a\"", "12");
      // The 4 bytes on disk plus the 6 fetched make 10, short of the stored 12.
      Assert.Equal("action: file_write: invalid_size", FailureText(UtilitiesV3.DownloadWithResumeV3(Addon, appstate, resources)));
      Assert.False(Directory.Exists(resources.BaseDirPath));
    }

    [Fact]
    public void ConditionalDownloadWithResumeFetchesTheFile() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("conditional body");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"c\""));
      // With an empty store, the conditional downloader fetches the whole body.
      Success(UtilitiesV3.ConditionalDownloadWithResumeV3(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
    }

    [Fact]
    public void DownloadManifestFileGoesThroughTheHostDownloader() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var output = Load();
      var body = Encoding.UTF8.GetBytes("<manifest/>");
      // Served without an ETag.
      var url = server.Serve("manifest.xml", body);
      // With the first argument true, the completion is reported as telemetry carrying Some(url).
      Assert.Equal(body, Success(UtilitiesV3.DownloadManifestFileV3(true, Addon, new HttpDownloader(), appstate, url)));
      Assert.Contains($"telemetry action v3-addon 7 download_complete Some({url})", output.ToString());
      // A path the server does not serve gives the downloading failure. A relative string does not
      // parse as a URL and gives the parsing failure.
      Assert.Equal("action: failure_service_tag_csv: downloading",
                   FailureText(UtilitiesV3.DownloadManifestFileV3(false, Addon, new HttpDownloader(), appstate, server.BaseUrl + "none")));
      Assert.Equal("action: parsing: Failed to parse url",
                   FailureText(UtilitiesV3.DownloadManifestFileV3(false, Addon, new HttpDownloader(), appstate, "relative")));
    }

    [Fact]
    public void ServiceTagInCsvSetsTheTargetedKeyOrReportsNotOnCsv() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      // The rows are separated by CRLF.
      var url = server.Serve("tags.csv.gz", Gzip.Compress("AAA111,BBB222\r\nCCC333"), "\"t1\"");
      // Lowercase "bbb222" matches "BBB222" in the second column. The match stores "true" under
      // csv.hit and the ETag "t1" under csv.etag.
      Success(UtilitiesV3.ServiceTagInCSVV3(Addon, new HttpDownloader(), appstate, url, "bbb222", "csv.etag", "csv.hit", false));
      Assert.Equal("true", appstate.RequestEntry("csv.hit").Value);
      Assert.Equal("\"t1\"", appstate.RequestEntry("csv.etag").Value);
      // Unchanged ETag with the flag stored: the CSV is not downloaded again.
      while (server.Requests.TryDequeue(out _)) { }
      Success(UtilitiesV3.ServiceTagInCSVV3(Addon, new HttpDownloader(), appstate, url, "bbb222", "csv.etag", "csv.hit", false));
      Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET"));
      // ETag request failing: the stored flag decides.
      Success(UtilitiesV3.ServiceTagInCSVV3(Addon, new HttpDownloader(), appstate, server.BaseUrl + "none", "bbb222", "csv.etag", "csv.hit", false));
      // This tag is not on the list, and its flag key has never been set, so the call fails and
      // nothing is written under csv.miss.
      Assert.Equal("action: failure_service_tag_csv: not_on_csv",
                   FailureText(UtilitiesV3.ServiceTagInCSVV3(Addon, new HttpDownloader(), appstate, url, "ZZZ999", "csv.etag", "csv.miss", false)));
      Assert.Null(appstate.RequestEntry("csv.miss"));
    }

    [Fact]
    public void DefaultTranslationFallsBackToTheDefaultLanguage() {
      const string json = "[{\"name\":\"Dismiss\",\"translations\":[{\"language\":\"en\",\"subString\":\"Dismiss\"}," +
                          "{\"language\":\"fr\",\"subString\":\"Ignorer\"}]}]";
      var assembly = new InMemoryAssembly(new Dictionary<string, string> { ["Test.Translation.json"] = json });
      // Load is called here so that the fallback lines are captured.
      var output = Load();
      Assert.Equal("Ignorer", Success(UtilitiesV3.GetDefaultTranslationV3(Addon, "Dismiss", "fr", "en", assembly)));
      // de is absent for this item, so the en string is returned.
      Assert.Equal("Dismiss", Success(UtilitiesV3.GetDefaultTranslationV3(Addon, "Dismiss", "de", "en", assembly)));
      var documents = Success(Utilities.LoadJsonTranslationsFromAssembly(assembly));
      Assert.Equal("Dismiss", Success(UtilitiesV3.GetDefaultTranslationFromJsonV3(Addon, "Dismiss", "de", "en", documents)));
      Assert.StartsWith("donottrigger: failure_missing_item",
                        FailureText(UtilitiesV3.GetDefaultTranslationFromJsonV3(Addon, "Close", "de", "en", documents)));
      // The warning names the requested language and the item.
      Assert.Contains("log warn v3-addon 7: warning: de_Dismiss_missing", output.ToString());
    }
  }
}
