// Stand-in for the host's interface assembly AddOn.Interfaces.V1: only the members src/ calls.
using System;
using Host.StandIn;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1 {
  public interface ILoggerAdapterV1 {
    void Info(string source, int id, string message);
    void Debug(string source, int id, string message);
    void Warn(string source, int id, string message);
    void Error(string source, int id, string message);
  }

  public interface ITelemetryAdapterV1 {
    void TrackAddonAction(string id, int version, string action, FSharpOption<string> details,
                          FSharpOption<FSharpMap<string, string>> properties);

    void TrackEvent(TelemetryEventArgsV1 eventArgs);
    void TrackException(Exception exception, string kind);

    void TrackClick(string element, string page, FSharpOption<string> id, FSharpOption<int> version, string action,
                    FSharpOption<string> target, FSharpOption<FSharpMap<string, string>> properties);
  }

  public interface IAppStateDataStoreAdapterV1 {
    FSharpOption<string> RequestEntry(string key);
    void AddEntry(string key, string value);
    void RemoveEntry(string key);
  }

  public interface IDownloaderV1 {
    FSharpOption<byte[]> DownloadByteArray(Uri uri);
  }

  public interface IAddOnV1 {
    string Name { get; }
    int Id { get; }
  }

  public sealed class LoadParametersV1 : Record {
    public LoadParametersV1(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter) {
      this.loggerAdapter = loggerAdapter;
      this.telemetryAdapter = telemetryAdapter;
    }

    public ILoggerAdapterV1 loggerAdapter { get; }
    public ITelemetryAdapterV1 telemetryAdapter { get; }
    protected override object[] Fields => new object[] { loggerAdapter, telemetryAdapter };
  }

  public sealed class TelemetryEventArgsV1 {
    public TelemetryEventArgsV1(string id, string action, string details, FSharpOption<string> page,
                                FSharpOption<string> element, FSharpOption<string> target,
                                FSharpOption<FSharpMap<string, string>> properties, string category) {
      Id = id;
      Action = action;
      Details = details;
      Properties = properties;
    }

    public string Id { get; }
    public string Action { get; }
    public string Details { get; }
    public FSharpOption<FSharpMap<string, string>> Properties { get; }
  }
}
