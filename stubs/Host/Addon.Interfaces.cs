// Stand-in for the host's interface assemblies Addon.Interfaces.V2, V3 and V4: only the members src/ calls.
using System;
using System.Collections.Generic;
using AddOn.Interfaces.V1;
using Host.StandIn;
using IEventDataStoreAdapter.V2;
using IReaverAdapter.V1;
using IReaverAdapter.V3;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Interfaces.V2 {
  public sealed class LoadParametersV2 : Record {
    public LoadParametersV2(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter) {
      this.loggerAdapter = loggerAdapter;
      this.telemetryAdapter = telemetryAdapter;
    }

    public ILoggerAdapterV1 loggerAdapter { get; }
    public ITelemetryAdapterV1 telemetryAdapter { get; }
    protected override object[] Fields => new object[] { loggerAdapter, telemetryAdapter };
  }
}

namespace Addon.Interfaces.V3 {
  public sealed class LoadParametersV3 : Record {
    public LoadParametersV3(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter,
                            FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter,
                            FSharpOption<IEventDataStoreAdapterV2> eventDataStoreAdapter,
                            IReaverAdapterV3 reaverAdapter) {
      this.loggerAdapter = loggerAdapter;
      this.telemetryAdapter = telemetryAdapter;
      this.appStateDataStoreAdapter = appStateDataStoreAdapter;
      this.eventDataStoreAdapter = eventDataStoreAdapter;
      this.reaverAdapter = reaverAdapter;
    }

    public ILoggerAdapterV1 loggerAdapter { get; }
    public ITelemetryAdapterV1 telemetryAdapter { get; }
    public FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter { get; }
    public FSharpOption<IEventDataStoreAdapterV2> eventDataStoreAdapter { get; }
    public IReaverAdapterV3 reaverAdapter { get; }

    protected override object[] Fields =>
      new object[] { loggerAdapter, telemetryAdapter, appStateDataStoreAdapter, eventDataStoreAdapter, reaverAdapter };
  }

  public enum ToolboxNotificationStatusV3 { Unread, Read, Dismissed, Opened }

  public enum ToolboxNotificationLevelV3 { CustomAlert }

  public enum ToolboxNotificationCategoryV3 { Notification }

  public interface IToolboxCustomNotificationV3 : IDisposable {
    string Id { get; }
    int Version { get; }
    int Rank { get; }
    DateTime DisplayDate { get; }
    string Title { get; }
    string ShortDescription { get; }
    string ToastDescription { get; }
    string ToastTitle { get; }
    ToolboxNotificationLevelV3 Level { get; }
    ToolboxNotificationCategoryV3 Category { get; }
    ToolboxNotificationStatusV3 Status { get; }
    string HTML { get; }
    Tuple<bool, string> Load(LoadParametersV3 loadParameters);
    FSharpAsync<Unit> HandleCallbackAsync(string notificationEvent, IEnumerable<Tuple<string, string>> arguments);
  }
}

namespace Addon.Interfaces.V4 {
  public sealed class LoadParametersV4 : Record {
    public LoadParametersV4(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter) {
      this.loggerAdapter = loggerAdapter;
      this.telemetryAdapter = telemetryAdapter;
    }

    public ILoggerAdapterV1 loggerAdapter { get; }
    public ITelemetryAdapterV1 telemetryAdapter { get; }
    protected override object[] Fields => new object[] { loggerAdapter, telemetryAdapter };
  }
}
