/*
 * Tests the V1 utility helpers against real local resources: a JSON app-state file in a temporary
 * folder, the loopback HTTP server, launched processes and in-memory translation resources.
 * Logging and telemetry go through the shared V1 parameter mailbox. Tests that read log output
 * load that mailbox with adapters writing to a StringWriter, then keep only this add-on's lines.
 * Download tests check the bytes written, the app-state entries stored and the request lines the
 * server recorded. Together these show whether a resume, a full refetch or no request at all took
 * place, and that failures remove the stored ETag and the download folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AddOn.Interfaces.V1;
using Addon.Common;
using Host.StandIn;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;
using static Device.Resource.Conflict.Tests.Choices;

namespace Device.Resource.Conflict.Tests {
  /// <summary>The add-on as the host sees it: the V1 helpers read its Id and Version.</summary>
  public sealed class V1Addon {
    /// <summary>
    /// The expected log lines contain "v1-addon 5", built from this Id and Version.
    /// </summary>
    public string Id => "v1-addon";
    public int Version => 5;
  }

  /// <summary>
  /// Tests that share an xUnit collection are not run in parallel with each other.
  /// </summary>
  [Collection("V1 mailbox")]
  public class UtilitiesV1Tests {
    private static readonly V1Addon Addon = new V1Addon();

    /// <summary>
    /// Turns the GetAdapters case constructor into the F# function PostAndReply needs, which
    /// receives the reply channel and builds the message from it.
    /// </summary>
    private static readonly FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs> GetAdapters =
      FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>.FromConverter(UtilitiesV1.LoadParameterMsgs.NewGetAdapters);

    /// <summary>
    /// Posts a Load whose logger and telemetry both write to one new StringWriter, then returns
    /// that writer so the test can read what was logged.
    /// </summary>
    private static StringWriter Load() {
      var output = new StringWriter();
      UtilitiesV1.ParameterStateV1.Post(
        UtilitiesV1.LoadParameterMsgs.NewLoad(new LoadParametersV1(new TextWriterLogger(output), new TextWriterTelemetry(output))));
      return output;
    }

    /// <summary>
    /// Splits on the platform newline and drops empty lines.
    /// </summary>
    private static string[] Lines(StringWriter output) =>
      output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Each property holds exactly one value plus any nested properties.
    /// </summary>
    private static DevicePropertyV1 Property(string key, string value, params DevicePropertyV1[] nested) =>
      new DevicePropertyV1(key, new[] { value }, nested);

    /// <summary>
    /// Downloads go to "dl/file.bin" inside the folder, with the ETag and length stored under
    /// "dl.etag" and "dl.length". BaseDirPath is the "dl" folder, which the failure cases expect to
    /// be deleted.
    /// </summary>
    private static Utilities.ResumeDownloaderResources Resources(TempFolder folder, string url) =>
      new Utilities.ResumeDownloaderResources(new Uri(url), folder.File("dl"), Path.Combine(folder.File("dl"), "file.bin"),
                                              "dl.etag", "dl.length", false);

    // Nothing but this class loads the V1 mailbox, so its state before the first test is the
    // before-load state; logging and telemetry then reach nothing and do not fail.
    private static readonly FSharpOption<LoadParametersV1> BeforeLoad = BeforeAnyLoad();

    /// <summary>
    /// Runs from the static initializer, before any test body loads the mailbox; the log and
    /// telemetry calls here must complete without adapters loaded.
    /// </summary>
    private static FSharpOption<LoadParametersV1> BeforeAnyLoad() {
      UtilitiesV1.LogAddonV1(Addon, Utilities.LogLevel.Info, "unheard");
      UtilitiesV1.TelemetryAddonActionV1(Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("x"), null, Addon);
      // Null stands for the omitted F# timeout option.
      return UtilitiesV1.ParameterStateV1.PostAndReply(GetAdapters, null);
    }

    /// <summary>A telemetry function of the helper form that records the actions it is given.</summary>
    private static FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, FSharpFunc<V1Addon, Unit>>>> Recorder(List<string> actions) =>
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, FSharpFunc<V1Addon, Unit>>>>.FromConverter(
        action => FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, FSharpFunc<V1Addon, Unit>>>.FromConverter(
          details => FSharpFunc<FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, FSharpFunc<V1Addon, Unit>>.FromConverter(
            meta => FSharpFunc<V1Addon, Unit>.FromConverter(addon => {
              // Records "action" or "action: details" in snake_case form; the metadata and add-on
              // arguments are ignored, and null is the Unit result.
              actions.Add(Utilities.toString(action) + (details == null ? "" : ": " + details.Value));
              return null;
            }))));

    [Fact]
    public void ParameterMailboxRepliesNoneBeforeLoadThenTheLoadedParameters() {
      // F# None surfaces as null, so null means no parameters were loaded yet.
      Assert.Null(BeforeLoad);
      var parameters = new LoadParametersV1(new TextWriterLogger(TextWriter.Null), new TextWriterTelemetry(TextWriter.Null));
      UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(parameters));
      // Value unwraps Some; Assert.Same checks that the mailbox replies with the very object that
      // was posted.
      Assert.Same(parameters, UtilitiesV1.ParameterStateV1.PostAndReply(GetAdapters, null).Value);
    }

    [Fact]
    public void LogAndTelemetryReachTheLoadedAdapters() {
      var output = Load();
      UtilitiesV1.LogAddonV1(Addon, Utilities.LogLevel.Warn, "careful");
      UtilitiesV1.LogAddonV1(Addon, Utilities.LogLevel.Error, "broken");
      UtilitiesV1.TelemetryAddonActionV1(Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("x"), null, Addon);
      // Other tests may log through the same V1 mailbox at the same time: only this add-on's lines count.
      var lines = Lines(output).Where(line => line.Contains(" v1-addon ")).ToArray();
      // Log lines have the form "log level id version: message", with the level in lowercase.
      Assert.Equal(new[] { "log warn v1-addon 5: careful", "log error v1-addon 5: broken" }, lines.Take(2));
      // Telemetry lines start with "telemetry event", then the add-on id, the snake_case action
      // and the details.
      Assert.StartsWith("telemetry event v1-addon download_start x", lines[2]);
    }

    [Fact]
    public void AppStateHelpersReadAndCountEntries() {
      using var folder = new TempFolder();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var key = Utilities.AppStateKey.NewAddonFormat("v1", "flag");
      Assert.Null(UtilitiesV1.RequestAppstateValueBoolV1(key, appstate));
      appstate.AddEntry("addon.v1.flag", "true");
      Assert.True(UtilitiesV1.RequestAppstateValueBoolV1(key, appstate).Value);
      // Three attempts pass, then the limit is reached.
      for (var attempt = 0; attempt < 3; attempt++) {
        // Each round checks the counter stored under "attempts", then raises it. After three
        // rounds the check fails with a do-not-trigger reason and the update fails with an action
        // reason.
        Success(UtilitiesV1.GetMaxAttemptsV1(appstate, "attempts"));
        Success(UtilitiesV1.UpdateMaxAttemptsV1(Addon, false, appstate, "attempts"));
      }
      Assert.Equal("donottrigger: max_attempts_reached", FailureText(UtilitiesV1.GetMaxAttemptsV1(appstate, "attempts")));
      Assert.Equal("action: max_attempts_reached", FailureText(UtilitiesV1.UpdateMaxAttemptsV1(Addon, false, appstate, "attempts")));
      // Downloads are allowed while "phobos.download" is unset.
      Success(UtilitiesV1.DownloadAllowedV1(appstate));
      // Proxy settings are None until a proxy type is stored.
      Assert.Null(UtilitiesV1.GetProxySettingsV1(appstate));
      // A manual proxy with a URL and a port yields settings whose port is parsed to 8080, and a
      // WebProxy at that port.
      appstate.AddEntry("phobos.proxytype", "Manual");
      appstate.AddEntry("phobos.proxyurl", "http://proxy.local");
      appstate.AddEntry("phobos.proxyport", "8080");
      Assert.Equal(8080, UtilitiesV1.GetProxySettingsV1(appstate).Value.ProxyPort.Value);
      Assert.Equal(8080, UtilitiesV1.CreateWebProxyV1(appstate).Value.Address.Port);
      // Setting "phobos.download" to "false" turns the allowed check into an action failure.
      appstate.AddEntry("phobos.download", "false");
      Assert.Equal("action: download_not_enabled", FailureText(UtilitiesV1.DownloadAllowedV1(appstate)));
    }

    [Fact]
    public void DeviceTreeQueriesAndSysInfoFingerprint() {
      using var folder = new TempFolder();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var model = Property("Model", "XPS", Property("ServiceTag", "ABC123"));
      // The grandchild also has a lowercase "model" property, yet "MODEL" returns the root's
      // "XPS", in line with the root-first order that the flattening assertion shows.
      var grandchild = new DeviceV1(Array.Empty<DeviceV1>(), new[] { Property("model", "inner") });
      var child = new DeviceV1(new[] { grandchild }, new[] { Property("BIOS", "1.0") });
      var root = new DeviceV1(new[] { child }, new[] { model });
      Assert.Equal(new[] { root, child, grandchild }, UtilitiesV1.FlattenDeviceTreeV1(root));
      // Flattening Model yields itself and its nested ServiceTag, which makes 2.
      Assert.Equal(2, UtilitiesV1.FlattenPropertyTreeV1(model).Length);
      // " bios" with a leading space and lowercase letters still finds the child's BIOS value.
      Assert.Equal("1.0", UtilitiesV1.FindDeviceTreePropV1(" bios", root).Value);
      Assert.Equal("XPS", UtilitiesV1.FindDeviceTreePropV1("MODEL", root).Value);
      Assert.Null(UtilitiesV1.FindDeviceTreePropV1("missing", root));
      // The tag is found nested under the root's Model property; a None device gives None.
      Assert.Equal("ABC123", UtilitiesV1.GetServiceTagV1(FSharpOption<DeviceV1>.Some(root)).Value);
      Assert.Null(UtilitiesV1.GetServiceTagV1(null));
      // The first call stores the tree's hash code under "sysinfo" and returns true; the same tree
      // a second time returns false.
      Assert.True(UtilitiesV1.VerifySysInfoUpdateV1(Addon, root, "sysinfo", appstate));
      Assert.Equal(root.GetHashCode().ToString(), appstate.RequestEntry("sysinfo").Value);
      Assert.False(UtilitiesV1.VerifySysInfoUpdateV1(Addon, root, "sysinfo", appstate));
    }

    [Fact]
    public void LocalDestinationPathUsesTheReaverVersion() {
      Assert.EndsWith(Path.Combine("MelvaTo", "3", "cache"),
                      Success(UtilitiesV1.BuildLocalDestinationPathV1(new ReaverAdapter("en", new Version(1, 2, 3, 4)), "cache")));
      // A null version fails with the reaver-adapter reason and its detail.
      Assert.Equal("action: failure_reaver_adapter: failed_to_retrieve_version",
                   FailureText(UtilitiesV1.BuildLocalDestinationPathV1(new ReaverAdapter("en", null), "cache")));
    }

    [Fact]
    public void ETagRequestReadsTheServersETag() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      // The ETag comes from a HEAD request, as the first recorded request shows; a file served
      // without an ETag fails with its URL as the detail.
      Assert.Equal("\"e1\"", Success(UtilitiesV1.ETagRequestV1(server.Serve("a.xml", new byte[] { 1 }, "\"e1\""), appstate)));
      Assert.Equal("action: failure_retrieve_etag: " + server.BaseUrl + "b.xml",
                   FailureText(UtilitiesV1.ETagRequestV1(server.Serve("b.xml", new byte[] { 1 }), appstate)));
      Assert.Equal("HEAD /a.xml", server.Requests.First());
    }

    [Fact]
    public void DownloadWithResumeFetchesTheWholeFileAndStoresItsState() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var output = Load();
      var body = Encoding.UTF8.GetBytes("0123456789");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"a\""));
      // The first run fetches all ten bytes, then stores the ETag and the length as "10".
      Success(UtilitiesV1.DownloadWithResumeV1(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      Assert.Equal("\"a\"", appstate.RequestEntry("dl.etag").Value);
      Assert.Equal("10", appstate.RequestEntry("dl.length").Value);
      Assert.Contains("log info v1-addon 5: download_complete: ok", Lines(output));
      // A second run, with the file complete and the stored state matching, sends no request at
      // all.
      var before = server.Requests.Count;
      Success(UtilitiesV1.DownloadWithResumeV1(Addon, appstate, resources));
      Assert.Equal(before, server.Requests.Count);
    }

    [Fact]
    public void DownloadWithResumeResumesRestartsOrFails() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("0123456789");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"a\""));
      // Simulates an interrupted download: writes the partial content, stores the ETag and the
      // length, and empties the request log so each case sees only its own requests.
      void Partial(string content, string etag, string length) {
        Directory.CreateDirectory(resources.BaseDirPath);
        File.WriteAllText(resources.DestPath, content);
        appstate.AddEntry("dl.etag", etag);
        appstate.AddEntry("dl.length", length);
        while (server.Requests.TryDequeue(out _)) { }
      }

      // Four of ten bytes with the current ETag: a HEAD, then a range from byte 4 completes the
      // file.
      Partial("0123", "\"a\"", "10");
      Success(UtilitiesV1.DownloadWithResumeHelperV1(Addon, appstate, resources, Recorder(new List<string>()),
                                                     UtilitiesV1.DriveLogging<V1Addon>()));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin bytes=4-" }, server.Requests.ToArray());

      // The stored ETag differs from the server's, so a GET without a range replaces the content
      // and the new ETag is stored.
      Partial("xxxx", "\"old\"", "10");
      Success(UtilitiesV1.DownloadWithResumeV1(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin" }, server.Requests.ToArray());
      Assert.Equal("\"a\"", appstate.RequestEntry("dl.etag").Value);

      // 14 bytes against a stored length of 20 with a matching ETag: the range starts past the 10
      // served bytes, the server answers 416, and the ETag entry and the download folder are
      // removed.
      Partial("0123456789ABCD", "\"a\"", "20");
      Assert.Equal("action: download_complete: requestedrangenotsatisfiable",
                   FailureText(UtilitiesV1.DownloadWithResumeV1(Addon, appstate, resources)));
      Assert.Null(appstate.RequestEntry("dl.etag"));
      Assert.False(Directory.Exists(resources.BaseDirPath));

      // A stored length of 12 against a 10-byte file ends in an invalid-size failure, and the
      // download folder is removed.
      Partial("0123", "\"a\"", "12");
      Assert.Equal("action: file_write: invalid_size", FailureText(UtilitiesV1.DownloadWithResumeV1(Addon, appstate, resources)));
      Assert.False(Directory.Exists(resources.BaseDirPath));
    }

    [Fact]
    public void ConditionalDownloadWithResumeUsesTheDefaultHelper() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("conditional body");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"c\""));
      // With no stored state, the whole file is fetched and its length stored as "16".
      Success(UtilitiesV1.ConditionalDownloadWithResumeV1(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      Assert.Equal("16", appstate.RequestEntry("dl.length").Value);
      // A partial file with the stored ETag is completed with a Range request.
      File.WriteAllBytes(resources.DestPath, body.Take(5).ToArray());
      while (server.Requests.TryDequeue(out _)) { }
      Success(UtilitiesV1.ConditionalDownloadWithResumeHelperV1(Addon, new UtilitiesV1.DefaultDownloadResumeHelper(), appstate, resources,
                                                                Recorder(new List<string>()), UtilitiesV1.DriveLogging<V1Addon>()));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      // Only a ranged GET from byte 5 is sent, with no HEAD before it.
      Assert.Equal(new[] { "GET /file.bin bytes=5-" }, server.Requests.ToArray());
      // With downloads disabled, the call reports download_not_enabled while the file is missing.
      appstate.AddEntry("phobos.download", "false");
      File.Delete(resources.DestPath);
      Assert.Equal("action: download_not_enabled", FailureText(UtilitiesV1.ConditionalDownloadWithResumeV1(Addon, appstate, resources)));
    }

    [Fact]
    public void ConditionalDownloadRefetchesAChangedFileAndResetsOnRangePastTheEnd() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("conditional body");
      var resources = Resources(folder, server.Serve("file.bin", body, "\"new\""));
      Directory.CreateDirectory(resources.BaseDirPath);
      // The head of the old file of the same size: If-Range with its ETag brings the new file whole.
      File.WriteAllText(resources.DestPath, "OLD H");
      // The stored length matches the new file's 16 bytes, so the ETag alone tells the two files
      // apart.
      appstate.AddEntry("dl.etag", "\"old\"");
      appstate.AddEntry("dl.length", "16");
      Success(UtilitiesV1.ConditionalDownloadWithResumeV1(Addon, appstate, resources));
      Assert.Equal(body, File.ReadAllBytes(resources.DestPath));
      // The server's ETag replaces the old one in app state.
      Assert.Equal("\"new\"", appstate.RequestEntry("dl.etag").Value);

      // 25 bytes against a stored length of 30: the range starts past the 16 served bytes, so the
      // server answers 416, and the state and the folder are cleared.
      File.WriteAllText(resources.DestPath, "conditional body and more");
      appstate.AddEntry("dl.length", "30");
      Assert.Equal("action: download_complete: requestedrangenotsatisfiable",
                   FailureText(UtilitiesV1.ConditionalDownloadWithResumeV1(Addon, appstate, resources)));
      Assert.Null(appstate.RequestEntry("dl.etag"));
      Assert.False(Directory.Exists(resources.BaseDirPath));
    }

    [Fact]
    public void FileAndManifestDownloadsGoThroughTheHostDownloader() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      var body = Encoding.UTF8.GetBytes("<manifest/>");
      var url = server.Serve("manifest.xml", body);
      // The destination lies inside the "installer" folder, which is passed as the base directory.
      var dest = Path.Combine(folder.File("installer"), "setup.exe");
      Assert.Equal(dest, Success(UtilitiesV1.DownloadFileV1(Addon, new HttpDownloader(), appstate, default, folder.File("installer"),
                                                            dest, url, false)));
      Assert.Equal(body, File.ReadAllBytes(dest));
      // The unregistered path "none" gets 404, reported as failure_downloading.
      Assert.Equal("action: download_complete: failure_downloading",
                   FailureText(UtilitiesV1.DownloadFileV1(Addon, new HttpDownloader(), appstate, default, folder.Path, dest,
                                                          server.BaseUrl + "none", false)));
      // The manifest helpers return the downloaded bytes rather than a path.
      Assert.Equal(body, Success(UtilitiesV1.DownloadManifestFileV1(false, Addon, new HttpDownloader(), appstate, url)));
      Assert.Equal(body, Success(UtilitiesV1.DownloadManifestFileHelperV1(Recorder(new List<string>()),
                                                                          UtilitiesV1.DriveLogging<V1Addon>(), false, Addon,
                                                                          new HttpDownloader(), appstate, url)));
    }

    [Fact]
    public void ServiceTagInCsvSetsTheTargetedKeyOrReportsNotOnCsv() {
      using var folder = new TempFolder();
      using var server = new LocalHttpServer();
      var appstate = new JsonFileAppStateStore(folder.File("state.json"));
      // A gzipped CSV of three tags on two lines; looking up "bbb222" matches "BBB222", and a hit
      // stores "true" under the target key.
      var url = server.Serve("tags.csv.gz", Gzip.Compress("AAA111,BBB222\r\nCCC333"), "\"t1\"");
      Success(UtilitiesV1.ServiceTagInCSVV1(Addon, new HttpDownloader(), appstate, url, "bbb222", "csv.etag", "csv.hit", false));
      Assert.Equal("true", appstate.RequestEntry("csv.hit").Value);
      Assert.Equal("\"t1\"", appstate.RequestEntry("csv.etag").Value);
      while (server.Requests.TryDequeue(out _)) { }
      // With the stored ETag, the second check sends no GET.
      Success(UtilitiesV1.ServiceTagInCSVV1(Addon, new HttpDownloader(), appstate, url, "bbb222", "csv.etag", "csv.hit", false));
      Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET"));
      // A tag missing from the CSV leaves its target key unset.
      Assert.Equal("action: failure_service_tag_csv: not_on_csv",
                   FailureText(UtilitiesV1.ServiceTagInCSVV1(Addon, new HttpDownloader(), appstate, url, "ZZZ999", "csv.etag", "csv.miss", false)));
      Assert.Null(appstate.RequestEntry("csv.miss"));
      // A 404 for the CSV is also reported as not_on_csv.
      Assert.Equal("action: failure_service_tag_csv: not_on_csv",
                   FailureText(UtilitiesV1.ServiceTagInCSVV1(Addon, new HttpDownloader(), appstate, server.BaseUrl + "none", "bbb222",
                                                             "csv.etag", "csv.none", false)));
    }

    [Fact]
    public void ExecuteProcessReportsTheExitCode() {
      var reaver = new ReaverAdapter("en", new Version(1, 0));
      // Exit code 0 succeeds; a non-zero exit is reported as an install failure; a file that
      // cannot be started yields process_complete with the detail "none".
      Success(UtilitiesV1.ExecuteProcessWithExitCode(Addon, "/bin/true", reaver, false));
      Assert.Equal("except: driver_install_failure", FailureText(UtilitiesV1.ExecuteProcessWithExitCode(Addon, "/bin/false", reaver, false)));
      Assert.Equal("action: process_complete: none", FailureText(UtilitiesV1.ExecuteProcessWithExitCode(Addon, "/no/such/file", reaver, false)));
    }

    [Fact]
    public void DefaultTranslationFallsBackToTheDefaultLanguage() {
      // One item, "Dismiss", with English and French strings.
      const string json = "[{\"name\":\"Dismiss\",\"translations\":[{\"language\":\"en\",\"subString\":\"Dismiss\"}," +
                          "{\"language\":\"fr\",\"subString\":\"Ignorer\"}]}]";
      var assembly = new InMemoryAssembly(new Dictionary<string, string> { ["Test.Translation.json"] = json });
      var output = Load();
      Assert.Equal("Ignorer", Success(UtilitiesV1.GetDefaultTranslationV1(Addon, "Dismiss", "fr", "en", assembly)));
      // "de" has no entry, so the "en" text is returned and a warning naming "de_Dismiss" is
      // logged.
      Assert.Equal("Dismiss", Success(UtilitiesV1.GetDefaultTranslationV1(Addon, "Dismiss", "de", "en", assembly)));
      var documents = Success(Utilities.LoadJsonTranslationsFromAssembly(assembly));
      Assert.Equal("Dismiss", Success(UtilitiesV1.GetDefaultTranslationFromJsonV1(Addon, "Dismiss", "de", "en", documents)));
      Assert.Equal("Ignorer", Success(UtilitiesV1.GetTranslationFromJson(Addon, "Dismiss", "fr", "en", documents, UtilitiesV1.DriveLogging<V1Addon>())));
      // An item absent from every document fails with a do-not-trigger missing-item reason.
      Assert.StartsWith("donottrigger: failure_missing_item",
                        FailureText(UtilitiesV1.GetDefaultTranslationFromJsonV1(Addon, "Close", "de", "en", documents)));
      Assert.Contains("log warn v1-addon 5: warning: de_Dismiss_missing", output.ToString());
    }
  }
}
