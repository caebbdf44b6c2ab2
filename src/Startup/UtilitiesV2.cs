/*
 * Builds, once per process, the shared F# function objects and the message agent that the rest of
 * the add-on reaches through static fields. The static constructor starts the agent that
 * serialises access to load parameters, then stores one function object in each read-only field,
 * covering device-tree lookups, the state check, proxy settings and a state-file path lookup. Each
 * field is set before any code can read it, because the runtime runs the static constructor once,
 * before first use.
 */
namespace Addon.Common.Startup {
  using Addon.Common;
  using AddOn.Interfaces;
  using AddOn.Interfaces.V1;
  using FSharp.Data.Runtime;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using System.Diagnostics;
  using System.Net;
  
  internal static class UtilitiesV2 {
    /// <summary>
    /// Agent that takes LoadParameterMsgsV2 messages and handles them one at a time in its
    /// AgentLoop, so callers share its state without locks.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2> parameterStateV2;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpList<IReaverAdapter.V1.DeviceV1>> getDeviceClassList;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>> getDevicePropertiesForDevice;
    
    /// <summary>
    /// Curried: first takes a string, then a device, and yields Some string or None.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpOption<string>>> getSimpleDevicePropertyFromDevice;
    
    /// <summary>
    /// Takes an optional device, so a caller holding None can pass it straight through and get an
    /// optional string back.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<FSharpOption<IReaverAdapter.V1.DeviceV1>, FSharpOption<string>> getDeviceId;
    
    /// <summary>
    /// Result is Choice1Of2 unit on success, or Choice2Of2 with a ChoiceMessage describing why not.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Addon.Common.Utilities.ChoiceMessage>> getStateChoice;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Addon.Common.Utilities.ProxySettings>> getProxySettings;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> getWinProxy;
    
    /// <summary>
    /// Curried: a string, then the app-state adapter, giving either a path string or a
    /// ChoiceMessage.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>> getAppStateFilePath;
    
    /// <summary>
    /// Not set in the static constructor, so it starts at 0 and is the only mutable field here.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int loadCount;
    
    static UtilitiesV2() {
      // The null second argument is the F# option None, so the agent starts with no cancellation
      // token of its own; it must exist before any function that posts to it is called.
      Addon.Common.Startup.UtilitiesV2.parameterStateV2 = FSharpMailboxProcessor<Addon.Common.UtilitiesV2.LoadParameterMsgsV2>.Start(new Addon.Common.UtilitiesV2.AgentLoop(), null);
      Addon.Common.Startup.UtilitiesV2.getDeviceClassList = new Addon.Common.UtilitiesV2.FlattenDeviceTree();
      Addon.Common.Startup.UtilitiesV2.getDevicePropertiesForDevice = new Addon.Common.UtilitiesV2.FlattenPropertyTree();
      Addon.Common.Startup.UtilitiesV2.getSimpleDevicePropertyFromDevice = new Addon.Common.UtilitiesV2.FindDeviceTreeProp();
      Addon.Common.Startup.UtilitiesV2.getDeviceId = new Addon.Common.UtilitiesV2.GetServiceTag();
      Addon.Common.Startup.UtilitiesV2.getStateChoice = new Addon.Common.UtilitiesV2.DownloadAllowed();
      Addon.Common.Startup.UtilitiesV2.getProxySettings = new Addon.Common.UtilitiesV2.GetProxySettings();
      Addon.Common.Startup.UtilitiesV2.getWinProxy = new Addon.Common.UtilitiesV2.CreateWebProxy();
      Addon.Common.Startup.UtilitiesV2.getAppStateFilePath = new Addon.Common.UtilitiesV2.ETagRequest();
    }
  }
}
