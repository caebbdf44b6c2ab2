/*
 * Wraps helper functions, adapter calls and curried string formatters as F# function objects
 * (FSharpFunc subclasses) so they can be handed to F# option, list and mailbox APIs. Most classes
 * only forward Invoke to a UtilitiesV1 counterpart or to a captured adapter. The format classes
 * rebuild curried application one argument at a time, each stage wrapping the function the
 * previous stage returned. LogAction joins several of them: it asks ParameterStateV2 for the load
 * parameters, maps them to a telemetry/logger pair and sends telemetry only when parameters exist.
 */
using AddOn.Interfaces.V1;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using static Addon.Common.Utilities;
using Addon.Interfaces.V2;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Quotations;

namespace Addon.Common
{
  public static partial class UtilitiesV2
  {
    internal sealed partial class RequestLoggerAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>
    {
      /// <summary>
      /// Packs the caller's reply channel into a GetAdapters message, so the receiver of the
      /// message can answer the sender that is waiting on that channel.
      /// </summary>
      public override UtilitiesV2.LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
      {
        return UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Exposes UtilitiesV1.FlattenDeviceTreeV1 as a first-class F# function, so it can be passed
    /// wherever a DeviceV1 -&gt; list function value is expected.
    /// </summary>
    [Serializable]
    internal sealed class FlattenDeviceTree : FSharpFunc<DeviceV1, FSharpList<DeviceV1>>
    {
      [DebuggerNonUserCode]
      internal FlattenDeviceTree()
      {
      }

      public override FSharpList<DeviceV1> Invoke(DeviceV1 device)
      {
        return UtilitiesV1.FlattenDeviceTreeV1(device);
      }
    }

    /// <summary>
    /// Same wrapping as FlattenDeviceTree, but for device property trees through
    /// UtilitiesV1.FlattenPropertyTreeV1.
    /// </summary>
    [Serializable]
    internal sealed class FlattenPropertyTree : FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>>
    {
      [DebuggerNonUserCode]
      internal FlattenPropertyTree()
      {
      }

      public override FSharpList<DevicePropertyV1> Invoke(DevicePropertyV1 property)
      {
        return UtilitiesV1.FlattenPropertyTreeV1(property);
      }
    }

    /// <summary>
    /// Derives from the optimized two-argument closure base, so F# code that applies both arguments
    /// at once calls Invoke(key, device) directly instead of building an intermediate partial
    /// function.
    /// </summary>
    [Serializable]
    internal sealed class FindDeviceTreeProp : OptimizedClosures.FSharpFunc<string, DeviceV1, FSharpOption<string>>
    {
      [DebuggerNonUserCode]
      internal FindDeviceTreeProp()
      {
      }

      /// <summary>
      /// Forwards both arguments unchanged; the optional result comes straight from
      /// UtilitiesV1.FindDeviceTreePropV1.
      /// </summary>
      public override FSharpOption<string> Invoke(string key, DeviceV1 device)
      {
        return UtilitiesV1.FindDeviceTreePropV1(key, device);
      }
    }

    /// <summary>
    /// Takes an optional root device, so a caller holding None can still pass it through; handling
    /// of None is left to UtilitiesV1.GetServiceTagV1.
    /// </summary>
    [Serializable]
    internal sealed class GetServiceTag : FSharpFunc<FSharpOption<DeviceV1>, FSharpOption<string>>
    {
      [DebuggerNonUserCode]
      internal GetServiceTag()
      {
      }

      public override FSharpOption<string> Invoke(FSharpOption<DeviceV1> root)
      {
        return UtilitiesV1.GetServiceTagV1(root);
      }
    }

    /// <summary>
    /// Captures one adapter instance at construction, so every later call asks that same adapter
    /// for its version.
    /// </summary>
    [Serializable]
    internal sealed class ReaverVersion : FSharpFunc<Unit, FSharpOption<Version>>
    {
      /// <summary>
      /// Set once by the constructor and read on each Invoke; a null adapter would only fail when
      /// Invoke runs.
      /// </summary>
      public IReaverAdapterV2 reaver;

      [DebuggerNonUserCode]
      internal ReaverVersion(IReaverAdapterV2 reaver)
      {
        this.reaver = reaver;
      }

      /// <summary>
      /// The Unit argument only makes this a function value; it is ignored, and each call queries
      /// the adapter again rather than caching the version.
      /// </summary>
      public override FSharpOption<Version> Invoke(Unit unitVar)
      {
        return reaver.GetVersion();
      }
    }


    /// <summary>
    /// Wraps UtilitiesV1.DownloadAllowedV1; the result is a two-way choice, Unit in one case or a
    /// ChoiceMessage in the other.
    /// </summary>
    [Serializable]
    internal sealed class DownloadAllowed : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>>
    {
      [DebuggerNonUserCode]
      internal DownloadAllowed()
      {
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(IAppStateDataStoreAdapterV1 appstate)
      {
        return UtilitiesV1.DownloadAllowedV1(appstate);
      }
    }

    /// <summary>
    /// Wraps UtilitiesV1.GetProxySettingsV1 as a function from app state to optional proxy
    /// settings.
    /// </summary>
    [Serializable]
    internal sealed class GetProxySettings : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<ProxySettings>>
    {
      [DebuggerNonUserCode]
      internal GetProxySettings()
      {
      }

      public override FSharpOption<ProxySettings> Invoke(IAppStateDataStoreAdapterV1 appstate)
      {
        return UtilitiesV1.GetProxySettingsV1(appstate);
      }
    }

    /// <summary>
    /// Wraps UtilitiesV1.CreateWebProxyV1; an empty option comes back when that helper builds no
    /// proxy.
    /// </summary>
    [Serializable]
    internal sealed class CreateWebProxy : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>>
    {
      [DebuggerNonUserCode]
      internal CreateWebProxy()
      {
      }

      public override FSharpOption<WebProxy> Invoke(IAppStateDataStoreAdapterV1 appstate)
      {
        return UtilitiesV1.CreateWebProxyV1(appstate);
      }
    }

    /// <summary>
    /// Two-argument optimized closure over UtilitiesV1.ETagRequestV1; the choice result carries
    /// either a string or a ChoiceMessage.
    /// </summary>
    [Serializable]
    internal sealed class ETagRequest : OptimizedClosures.FSharpFunc<string, IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>
    {
      [DebuggerNonUserCode]
      internal ETagRequest()
      {
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(string url, IAppStateDataStoreAdapterV1 appstate)
      {
        return UtilitiesV1.ETagRequestV1(url, appstate);
      }
    }

    /// <summary>
    /// Last stage of a curried string function: it applies the stored clo2 to the final argument
    /// and returns that string unchanged.
    /// </summary>
    [Serializable]
    internal sealed class KeyValueFormatTail : FSharpFunc<string, string>
    {
      /// <summary>
      /// Hidden from debugger views; holds the function already applied to every earlier argument.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal KeyValueFormatTail(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Final stage that DetailsFormat returns; it only applies clo2 to the last string.
    /// </summary>
    [Serializable]
    internal sealed class DetailsFormatTail : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal DetailsFormatTail(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Rebuilds two-argument curried application: Invoke applies clo1 to the first string and wraps
    /// the resulting function in DetailsFormatTail, which applies it to the second string.
    /// </summary>
    [Serializable]
    internal sealed class DetailsFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal DetailsFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> a = this.clo1.Invoke(arg10);
        return new UtilitiesV2.DetailsFormatTail(a);
      }
    }

    [Serializable]
    internal sealed class ThreeArgFormatTail : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo3;

      [DebuggerNonUserCode]
      internal ThreeArgFormatTail(FSharpFunc<string, string> clo3)
      {
        this.clo3 = clo3;
      }

      public override string Invoke(string arg30)
      {
        return this.clo3.Invoke(arg30);
      }
    }

    /// <summary>
    /// Middle stage of ThreeArgFormat; it applies the function holding the first argument to the
    /// second argument and wraps the result for the third.
    /// </summary>
    [Serializable]
    internal sealed class ThreeArgFormatMiddle : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo2;

      [DebuggerNonUserCode]
      internal ThreeArgFormatMiddle(FSharpFunc<string, FSharpFunc<string, string>> clo2)
      {
        this.clo2 = clo2;
      }

      public override FSharpFunc<string, string> Invoke(string arg20)
      {
        FSharpFunc<string, string> a = this.clo2.Invoke(arg20);
        return new UtilitiesV2.ThreeArgFormatTail(a);
      }
    }

    /// <summary>
    /// Three-stage chain: with f = new ThreeArgFormat(g), f.Invoke("a") gives
    /// ThreeArgFormatMiddle(g("a")), then .Invoke("b") gives ThreeArgFormatTail(g("a")("b")), then
    /// .Invoke("c") returns g("a")("b")("c").
    /// </summary>
    [Serializable]
    internal sealed class ThreeArgFormat : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

      [DebuggerNonUserCode]
      internal ThreeArgFormat(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
      {
        FSharpFunc<string, FSharpFunc<string, string>> a = this.clo1.Invoke(arg10);
        return new UtilitiesV2.ThreeArgFormatMiddle(a);
      }
    }

    [Serializable]
    internal sealed class MessageFormatTail : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal MessageFormatTail(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Two-argument form matching DetailsFormat; after the first string it hands back a
    /// MessageFormatTail for the second.
    /// </summary>
    [Serializable]
    internal sealed class MessageFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal MessageFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> a = this.clo1.Invoke(arg10);
        return new UtilitiesV2.MessageFormatTail(a);
      }
    }

    /// <summary>
    /// Captures the action, details, metadata and addon at construction, so it fits the
    /// one-argument shape that OptionModule.Iterate needs.
    /// </summary>
    [Serializable]
    internal sealed class SendTelemetry<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddonActionStrings action;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;

      [DebuggerNonUserCode]
      internal SendTelemetry(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
      {
        this.action = action;
        this.details = details;
        this.metaData = metaData;
        this.addon = addon;
      }

      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        // Each call builds a fresh TelemetryAction from the captured values and applies it to the
        // telemetry/logger pair.
        return new UtilitiesV2.TelemetryAction<T>(action, details, metaData, addon).Invoke(tupledArg);
      }
    }

    /// <summary>
    /// Pulls the telemetry and logger adapters out of the load parameters as a tuple, the input
    /// shape SendTelemetry expects.
    /// </summary>
    [Serializable]
    internal sealed class GetTelemetryAndLogger : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal GetTelemetryAndLogger()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Builds the same GetAdapters message as RequestLoggerAdapters; LogAction passes it to
    /// PostAndReply as the message builder.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersQuery : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>
    {
      [DebuggerNonUserCode]
      internal AdaptersQuery()
      {
      }

      public override UtilitiesV2.LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
      {
        return UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Four-argument optimized closure, so callers that supply all four values skip partial
    /// application.
    /// </summary>
    [Serializable]
    internal sealed class LogAction<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
    {
      [DebuggerNonUserCode]
      internal LogAction()
      {
      }

      public override Unit Invoke(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
      {
        // Waits for ParameterStateV2 to reply; the null second argument is the F# None option, so
        // no timeout is passed.
        FSharpOption<LoadParametersV2> parameters = ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.AdaptersQuery(), null);
        // None stays None here, so missing parameters carry through without an exception.
        FSharpOption<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> adapters = OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV2.GetTelemetryAndLogger(), parameters);
        // SendTelemetry runs only when parameters were returned; with None, nothing is sent and
        // nothing is logged.
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV2.SendTelemetry<T>(action, details, metaData, addon), adapters);
        // null is how F# represents the unit value at runtime.
        return null;
      }
    }

    [Serializable]
    internal sealed class GetLogger : FSharpFunc<LoadParametersV2, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal GetLogger()
      {
      }

      /// <summary>
      /// Returns only the logger adapter from the load parameters and leaves telemetry aside.
      /// </summary>
      public override ILoggerAdapterV1 Invoke(LoadParametersV2 p)
      {
        return p.loggerAdapter;
      }
    }

    [Serializable]
    internal sealed partial class LoggerAdaptersQuery : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>
    {
      [DebuggerNonUserCode]
      internal LoggerAdaptersQuery()
      {
      }

      /// <summary>
      /// Yields the same GetAdapters message as the other two query classes; all three ask for the
      /// full LoadParametersV2 option.
      /// </summary>
      public override UtilitiesV2.LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
      {
        return UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters(rc);
      }
    }
  }
}
