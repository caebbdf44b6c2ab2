/*
 * Holds the UtilitiesV4 module values, all created together by the static constructor the first
 * time any of them is read. They are a mailbox agent that receives load-parameter messages and is
 * started at once, plus function values over the V3 device tree and the V1 app state. The fields
 * are readonly and set only in that constructor, so every caller shares one agent and one set of
 * closures for the life of the process. The runtime runs a static constructor once and locks it
 * against concurrent first use, so the agent is never started twice.
 */
namespace Addon.Common {
  using System.Diagnostics;
  using System.Net;
  using AddOn.Interfaces.V1;
  using IReaverAdapter.V3;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;

  /// <summary>
  /// The values of the UtilitiesV4 module: the parameter mailbox, started once when the class is first used, and the
  /// function values that hand the device tree to V3 and the app-state helpers to V1.
  /// </summary>
  internal static class UtilitiesV4Startup {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpMailboxProcessor<UtilitiesV4.LoadParameterMsgsV4> parameterStateV4;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<DeviceV3, FSharpList<DeviceV3>> flattenDeviceTreeV4;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>> flattenPropertyTreeV4;

    /// <summary>
    /// Curried: it takes a string key first, then a device, and gives None or the property value.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, FSharpFunc<DeviceV3, FSharpOption<DevicePropertyValueV3>>> findDeviceTreePropV4;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<FSharpOption<DeviceV3>, FSharpOption<string>> getServiceTagV4;

    /// <summary>
    /// This and the next three functions read their input from the app-state adapter, which is
    /// passed on every call rather than held here.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> downloadAllowedV4;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> getProxySettingsV4;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> createWebProxyV4;

    /// <summary>
    /// Curried like findDeviceTreePropV4: a string first, then the app-state adapter, giving a
    /// string on success or a ChoiceMessage.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> eTagRequestV4;

    static UtilitiesV4Startup() {
      // The null cancellation token leaves the agent running until the process ends.
      parameterStateV4 = FSharpMailboxProcessor<UtilitiesV4.LoadParameterMsgsV4>.Start(new UtilitiesV4.ParameterAgentBody(), null);
      flattenDeviceTreeV4 = new UtilitiesV4.FlattenDeviceTreeClosure();
      flattenPropertyTreeV4 = new UtilitiesV4.FlattenPropertyTreeClosure();
      findDeviceTreePropV4 = new UtilitiesV4.FindDeviceTreePropClosure();
      getServiceTagV4 = new UtilitiesV4.ServiceTagClosure();
      downloadAllowedV4 = new UtilitiesV4.DownloadAllowedClosure();
      getProxySettingsV4 = new UtilitiesV4.ProxySettingsClosure();
      createWebProxyV4 = new UtilitiesV4.WebProxyClosure();
      eTagRequestV4 = new UtilitiesV4.ETagRequestClosure();
    }
  }
}
