// Stand-in for the host: plain working adapters that the example and the tests hand to the plug-in
// in place of the host's own (app state in a JSON file, events from a JSON file, log and telemetry lines
// to a TextWriter, the reaver's locale and version as given, a downloader over HttpClient).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using AddOn.Interfaces.V1;
using IEventDataStoreAdapter.V2;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using IReaverAdapter.V3;
using IReaverAdapter.V4;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Host.StandIn {
  /// <summary>App state kept in a JSON object file, written on every change.</summary>
  public sealed class JsonFileAppStateStore : IAppStateDataStoreAdapterV1 {
    private readonly string path;
    private readonly Dictionary<string, string> entries;

    public JsonFileAppStateStore(string path) {
      this.path = path;
      entries = File.Exists(path)
                  ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                  : new Dictionary<string, string>();
    }

    public FSharpOption<string> RequestEntry(string key) =>
      entries.TryGetValue(key, out var value) ? FSharpOption<string>.Some(value) : null;

    public void AddEntry(string key, string value) {
      entries[key] = value;
      Save();
    }

    public void RemoveEntry(string key) {
      if (entries.Remove(key)) Save();
    }

    private void Save() =>
      File.WriteAllText(path, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
  }

  /// <summary>System events read from a JSON array of { key, title, message, deviceName, timeStamp }.</summary>
  public sealed class JsonFileEventStore : IEventDataStoreAdapterV2 {
    private readonly string path;

    public JsonFileEventStore(string path) => this.path = path;

    public IEnumerable<SystemEventV2> GetSystemEvents(DateTime since) {
      using var document = JsonDocument.Parse(File.ReadAllText(path));
      return document.RootElement.EnumerateArray()
                     .Select(e => new AlertV2(Text(e, "key"),
                                              DateTime.Parse(Text(e, "timeStamp"), CultureInfo.InvariantCulture,
                                                             DateTimeStyles.AdjustToUniversal |
                                                             DateTimeStyles.AssumeUniversal),
                                              Text(e, "title"), Text(e, "message"), Text(e, "deviceName")))
                     .Where(alert => alert.TimeStamp >= since)
                     .Select(alert => new SystemEventV2(alert))
                     .ToList();
    }

    private static string Text(JsonElement element, string name) =>
      element.TryGetProperty(name, out var value) ? value.GetString() : null;
  }

  /// <summary>A logger that writes one line a message.</summary>
  public sealed class TextWriterLogger : ILoggerAdapterV1 {
    private readonly TextWriter writer;

    public TextWriterLogger(TextWriter writer) => this.writer = writer;

    public void Info(string source, int id, string message) => Write("info", source, id, message);
    public void Debug(string source, int id, string message) => Write("debug", source, id, message);
    public void Warn(string source, int id, string message) => Write("warn", source, id, message);
    public void Error(string source, int id, string message) => Write("error", source, id, message);

    private void Write(string level, string source, int id, string message) =>
      writer.WriteLine($"log {level} {source} {id}: {message}");
  }

  /// <summary>A telemetry adapter that writes one line a tracked item.</summary>
  public sealed class TextWriterTelemetry : ITelemetryAdapterV1 {
    private readonly TextWriter writer;

    public TextWriterTelemetry(TextWriter writer) => this.writer = writer;

    public void TrackAddonAction(string id, int version, string action, FSharpOption<string> details,
                                 FSharpOption<FSharpMap<string, string>> properties) =>
      writer.WriteLine($"telemetry action {id} {version} {action} {Show(details)} {Show(properties)}");

    public void TrackEvent(TelemetryEventArgsV1 eventArgs) =>
      writer.WriteLine($"telemetry event {eventArgs.Id} {eventArgs.Action} {eventArgs.Details} {Show(eventArgs.Properties)}");

    public void TrackException(Exception exception, string kind) =>
      writer.WriteLine($"telemetry exception {kind} {exception.Message}");

    public void TrackClick(string element, string page, FSharpOption<string> id, FSharpOption<int> version,
                           string action, FSharpOption<string> target,
                           FSharpOption<FSharpMap<string, string>> properties) =>
      writer.WriteLine($"telemetry click {element} {page} {Show(id)} {Show(version)} {action} {Show(target)}");

    private static string Show<T>(FSharpOption<T> option) => option == null ? "None" : $"Some({option.Value})";
  }

  /// <summary>A reaver adapter answering the locale and host version it is given, and running executables.</summary>
  public sealed class ReaverAdapter : IReaverAdapterV1, IReaverAdapterV2, IReaverAdapterV3, IReaverAdapterV4 {
    private readonly LocaleV1 locale;
    private readonly Version version;

    public ReaverAdapter(string language, Version version) {
      locale = new LocaleV1(language);
      this.version = version;
    }

    public LocaleV1 GetLocale() => locale;

    public FSharpOption<Version> GetVersion() => version == null ? null : FSharpOption<Version>.Some(version);

    public FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath) {
      try {
        using var process = Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = false });
        process.WaitForExit();
        return FSharpOption<int>.Some(process.ExitCode);
      } catch (Exception) {
        return null;
      }
    }
  }

  /// <summary>The host's downloader over HttpClient: the bytes, or None when the download fails.</summary>
  public sealed class HttpDownloader : IDownloaderV1 {
    private static readonly HttpClient client = new HttpClient();

    public FSharpOption<byte[]> DownloadByteArray(Uri uri) {
      try {
        return FSharpOption<byte[]>.Some(client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
      } catch (Exception) {
        return null;
      }
    }
  }
}
