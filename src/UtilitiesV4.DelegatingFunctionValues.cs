/*
 * Wraps helpers from the V1 and V3 utility modules, the logger adapter and the V4 parameter agent
 * as F# function objects, so they can be passed wherever FSharpFunc values are expected. Several
 * classes hold no state and only forward their argument to one UtilitiesV1 or UtilitiesV3
 * function. Others take values into public fields when built and use them when Invoke runs.
 * LogMessageClosure is given a logger and sends its message at the chosen level through one of the
 * four level closures. LogAddonActionUsingParametersClosure asks ParameterStateV4 for the loaded
 * parameters, pairs the telemetry and logger adapters, and hands them to LogAddonActionClosure.
 * The formatting closures take string arguments one at a time, each returning the next closure
 * until the last one yields the text.
 */
using IReaverAdapter.V3;
using IReaverAdapter.V4;
using AddOn.Interfaces;
using AddOn.Interfaces.V1;
using Addon.Interfaces;
using Addon.Interfaces.V4;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

using Reaver = IReaverAdapter.V3;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        internal sealed partial class LogMessageClosure<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// Stores the add-on, level and message so the logging can run later, once a logger is
            /// supplied; the fields it sets are declared with the second LogMessageClosure
            /// declaration below.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LogMessageClosure(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Runs against whatever logger it is handed and returns the F# unit value. Nothing is
            /// cached, so each call builds a new level closure.
            /// </summary>
            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                // The level picks the logger method; any level not listed, Error included, is
                // logged as an error. The add-on's Name and Id go first, as in logMsg.
                OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: log = new LogWarnClosure(logger); break;
                    case Utilities.LogLevel.Tags.Info: log = new LogInfoClosure(logger); break;
                    case Utilities.LogLevel.Tags.Debug: log = new LogDebugClosure(logger); break;
                    default: log = new LogErrorClosure(logger); break;
                }
                // Name and Id are read through dynamic binding at run time, so T needs no shared
                // interface. An add-on that lacks either member, or whose values cannot be cast to
                // string and int, fails here with a runtime binder exception rather than at
                // compile time.
                return log.Invoke((string)((dynamic)addon).Name, (int)((dynamic)addon).Id, msg);
            }
        }

        /// <summary>
        /// Picks the logger adapter out of loaded V4 parameters, in the form needed to map over an
        /// option of parameters.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterClosure : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal LoggerAdapterClosure()
            {
            }
            /// <summary>
            /// Returns the field as stored, so a null adapter in the parameters is passed on
            /// unchanged.
            /// </summary>
            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke
            (Addon.Interfaces.V4.LoadParametersV4 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Turns a reply channel into the GetAdapters message, which is the shape a message builder
        /// for PostAndReply on the parameter agent must have.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageClosure : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, UtilitiesV4.LoadParameterMsgsV4>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageClosure()
            {
            }
            public override UtilitiesV4.LoadParameterMsgsV4 Invoke
            (FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                // The channel travels inside the message and its reply type is an option of
                // LoadParametersV4, so the answer can be None when no parameters are held.
                return UtilitiesV4.LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Function-object form of UtilitiesV3.FlattenDeviceTreeV3: takes one device and returns an
        /// F# list of devices. It holds no state, so one instance can be reused freely.
        /// </summary>
        [Serializable]
        internal sealed class FlattenDeviceTreeClosure : FSharpFunc<Reaver.DeviceV3, FSharpList<Reaver.DeviceV3>>
        {
            [DebuggerNonUserCode]
            internal FlattenDeviceTreeClosure()
            {
            }
            public override FSharpList<Reaver.DeviceV3> Invoke
            (Reaver.DeviceV3 device)
            {
                return UtilitiesV3.FlattenDeviceTreeV3(device);
            }
        }

        /// <summary>
        /// Same shape as FlattenDeviceTreeClosure, for property trees through
        /// UtilitiesV3.FlattenPropertyTreeV3.
        /// </summary>
        [Serializable]
        internal sealed class FlattenPropertyTreeClosure : FSharpFunc<Reaver.DevicePropertyV3, FSharpList<Reaver.DevicePropertyV3>>
        {
            [DebuggerNonUserCode]
            internal FlattenPropertyTreeClosure()
            {
            }
            public override FSharpList<Reaver.DevicePropertyV3> Invoke
            (Reaver.DevicePropertyV3 property)
            {
                return UtilitiesV3.FlattenPropertyTreeV3(property);
            }
        }

        /// <summary>
        /// Built on the optimized two-argument closure base, so a caller passing key and device
        /// together reaches this Invoke directly instead of going through a partial application.
        /// </summary>
        [Serializable]
        internal sealed class FindDeviceTreePropClosure : OptimizedClosures.FSharpFunc<string, Reaver.DeviceV3, FSharpOption<Reaver.DevicePropertyValueV3>>
        {
            [DebuggerNonUserCode]
            internal FindDeviceTreePropClosure()
            {
            }
            public override FSharpOption<Reaver.DevicePropertyValueV3> Invoke
                (string key, Reaver.DeviceV3 device)
            {
                // The key comes first, so a caller can partially apply one key and then search
                // many devices with it.
                return UtilitiesV3.FindDeviceTreePropV3(key, device);
            }
        }

        /// <summary>
        /// Takes an optional root device, so UtilitiesV3.GetServiceTagV3 deals with the no-device
        /// case itself and returns an optional string.
        /// </summary>
        [Serializable]
        internal sealed class ServiceTagClosure : FSharpFunc<FSharpOption<Reaver.DeviceV3>, FSharpOption<string>>
        {
            [DebuggerNonUserCode]
            internal ServiceTagClosure()
            {
            }
            public override FSharpOption<string> Invoke
                (FSharpOption<Reaver.DeviceV3> root)
            {
                return UtilitiesV3.GetServiceTagV3(root);
            }
        }

        [Serializable]
        internal sealed partial class IReaverAdapterVersionClosure : FSharpFunc<Unit, FSharpOption<Version>>
        {
            /// <summary>
            /// Holds the V4 adapter captured at construction.
            /// </summary>
            public IReaverAdapterV4 reaver;

            /// <summary>
            /// Keeps the adapter for later. Each Invoke asks it again, so the version is read fresh
            /// on every call and is not cached.
            /// </summary>
            [DebuggerNonUserCode]
            internal IReaverAdapterVersionClosure(IReaverAdapterV4 reaver)
            {
                this.reaver = reaver;
            }

            /// <summary>
            /// The host's version as the reaver reports it; None when it has none.
            /// </summary>
            public override FSharpOption<Version> Invoke(Unit unitVar)
            {
                return reaver.GetVersion();
            }
        }

        /// <summary>
        /// Wraps UtilitiesV1.DownloadAllowedV1. The result is a two-way choice of either unit or a
        /// ChoiceMessage, passed back untouched.
        /// </summary>
        [Serializable]
        internal sealed class DownloadAllowedClosure : FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            [DebuggerNonUserCode]
            internal DownloadAllowedClosure()
            {
            }
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke
                (AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.DownloadAllowedV1(appstate);
            }
        }

        /// <summary>
        /// Reads proxy settings from the app-state store through UtilitiesV1.GetProxySettingsV1 and
        /// returns that helper's option as it is.
        /// </summary>
        [Serializable]
        internal sealed class ProxySettingsClosure : FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>>
        {
            [DebuggerNonUserCode]
            internal ProxySettingsClosure()
            {
            }
            public override FSharpOption<Utilities.ProxySettings> Invoke
                (AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.GetProxySettingsV1(appstate);
            }
        }

        /// <summary>
        /// Takes the same app-state input as ProxySettingsClosure, but yields a ready
        /// System.Net.WebProxy from UtilitiesV1.CreateWebProxyV1 instead of the raw settings.
        /// </summary>
        [Serializable]
        internal sealed class WebProxyClosure : FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>>
        {
            [DebuggerNonUserCode]
            internal WebProxyClosure()
            {
            }
            public override FSharpOption<WebProxy> Invoke
                (AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.CreateWebProxyV1(appstate);
            }
        }

        /// <summary>
        /// Optimized two-argument closure with the URL first, so it can be partially applied to one
        /// URL and then given different app-state stores. The result is either a string or a
        /// ChoiceMessage.
        /// </summary>
        [Serializable]
        internal sealed class ETagRequestClosure : OptimizedClosures.FSharpFunc<string, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            [DebuggerNonUserCode]
            internal ETagRequestClosure()
            {
            }
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke
                (string url, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.ETagRequestV1(url, appstate);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatValueClosure : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal KeyValueFormatValueClosure(FSharpFunc<string, string> format)
            {
                this.format = format;
            }
            public override string Invoke
                (string second)
            {
                return format.Invoke(second);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatKeyClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal KeyValueFormatKeyClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }
            public override FSharpFunc<string, string> Invoke
                (string first)
            {
                FSharpFunc<string, string> rest = format.Invoke(first);
                return new KeyValueFormatValueClosure(rest);
            }
        }

        /// <summary>
        /// Formats one map entry as key, colon, space, value. For key "os" and value "win" the
        /// result is "os: win".
        /// </summary>
        [Serializable]
        internal sealed class KeyValueToStringClosure : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal KeyValueToStringClosure()
            {
            }
            public override string Invoke
                (KeyValuePair<string, string> kvp)
            {
                // The format object is rebuilt on every call. PrintFormatToString returns a
                // curried function that takes the two %s arguments in order.
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast passes key, then value, through the two-step closure chain, and the
                // last step returns the formatted string.
                return FSharpFunc<string, string>.InvokeFast<string>(new KeyValueFormatKeyClosure(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Flattens a metadata map into one line. Each entry goes through KeyValueToStringClosure,
        /// and the pieces are joined with semicolons and no spaces.
        /// </summary>
        [Serializable]
        internal sealed class MetaDataToStringClosure : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetaDataToStringClosure()
            {
            }
            public override string Invoke
                (FSharpMap<string, string> meta)
            {
                // F# maps enumerate in key order, so a map built from b to 2 and a to 1 becomes
                // "a: 1;b: 2". An empty map gives an empty string, and a single entry gets no
                // separator.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueToStringClosure(), meta));
            }
        }

        [Serializable]
        internal sealed class TwoArgFormatSecondClosure : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal TwoArgFormatSecondClosure(FSharpFunc<string, string> format)
            {
                this.format = format;
            }
            public override string Invoke
                (string second)
            {
                return format.Invoke(second);
            }
        }

        /// <summary>
        /// Peels the first argument off any curried formatter of two strings and returns
        /// TwoArgFormatSecondClosure for the second, so the arguments can arrive in separate calls.
        /// </summary>
        [Serializable]
        internal sealed class TwoArgFormatFirstClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal TwoArgFormatFirstClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }
            public override FSharpFunc<string, string> Invoke
                (string first)
            {
                FSharpFunc<string, string> rest = format.Invoke(first);
                return new TwoArgFormatSecondClosure(rest);
            }
        }

        /// <summary>
        /// Last link of the three-string chain: the format has already received two strings, and
        /// this link supplies the third.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatThirdClosure : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal ThreeArgFormatThirdClosure(FSharpFunc<string, string> format)
            {
                this.format = format;
            }
            public override string Invoke
                (string third)
            {
                return format.Invoke(third);
            }
        }

        /// <summary>
        /// Middle link of the three-string chain: applies the second string and wraps the rest in
        /// ThreeArgFormatThirdClosure.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatSecondClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal ThreeArgFormatSecondClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }
            public override FSharpFunc<string, string> Invoke
                (string second)
            {
                FSharpFunc<string, string> rest = format.Invoke(second);
                return new ThreeArgFormatThirdClosure(rest);
            }
        }

        /// <summary>
        /// Entry to the three-string chain. Each Invoke uses up one string and returns the next
        /// link, so no text exists until all three strings have been given.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatFirstClosure : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format;

            [DebuggerNonUserCode]
            internal ThreeArgFormatFirstClosure(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format)
            {
                this.format = format;
            }
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke
                (string first)
            {
                FSharpFunc<string, FSharpFunc<string, string>> rest = format.Invoke(first);
                return new ThreeArgFormatSecondClosure(rest);
            }
        }

        /// <summary>
        /// Last link of the pair formatter, built the same way as TwoArgFormatSecondClosure.
        /// </summary>
        [Serializable]
        internal sealed class PairFormatSecondClosure : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal PairFormatSecondClosure(FSharpFunc<string, string> format)
            {
                this.format = format;
            }
            public override string Invoke
                (string second)
            {
                return format.Invoke(second);
            }
        }

        [Serializable]
        internal sealed class PairFormatFirstClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal PairFormatFirstClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }
            public override FSharpFunc<string, string> Invoke
                (string first)
            {
                FSharpFunc<string, string> rest = format.Invoke(first);
                return new PairFormatSecondClosure(rest);
            }
        }

        /// <summary>
        /// Holds one add-on action with its optional details and metadata until the telemetry and
        /// logger adapters are available, then passes all of them to TrackWithAdapters.
        /// </summary>
        [Serializable]
        internal sealed class LogAddonActionClosure<T> : FSharpFunc<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerNonUserCode]
            internal LogAddonActionClosure(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }
            /// <summary>
            /// Item1 is the telemetry adapter and Item2 the logger, matching the order in which
            /// TelemetryAndLoggerClosure builds the tuple.
            /// </summary>
            public override Unit Invoke
                (Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> adapters)
            {
                // Reached only through LogAddonActionUsingParametersClosure, once parameters are
                // loaded.
                TrackWithAdapters(adapters.Item1, adapters.Item2, action, details, metaData, addon);
                // Returns null because that is how F# unit is represented at run time.
                return null;
            }
        }

        /// <summary>
        /// Pairs the telemetry and logger adapters from loaded parameters, telemetry first, for
        /// LogAddonActionClosure to unpack.
        /// </summary>
        [Serializable]
        internal sealed class TelemetryAndLoggerClosure : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal TelemetryAndLoggerClosure()
            {
            }
            public override Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> Invoke
                (Addon.Interfaces.V4.LoadParametersV4 p)
            {
                return new Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMessageClosure. This is the builder
        /// passed to PostAndReply in LogAddonActionUsingParametersClosure.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersRequestClosure : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, UtilitiesV4.LoadParameterMsgsV4>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersRequestClosure()
            {
            }
            public override UtilitiesV4.LoadParameterMsgsV4 Invoke
                (FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                return UtilitiesV4.LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Optimized four-argument closure that logs an add-on action only when the parameter agent
        /// holds loaded parameters.
        /// </summary>
        [Serializable]
        internal sealed class LogAddonActionUsingParametersClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal LogAddonActionUsingParametersClosure()
            {
            }
            public override Unit Invoke
                (Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Read from the inside out. PostAndReply asks ParameterStateV4 for the parameters
                // and waits for the reply. Option.map turns Some parameters into the adapter pair,
                // and Option.iter runs the tracking closure only on Some. On None the action is
                // dropped silently, with no error and no retry.
                OptionModule.Iterate<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(
                    new LogAddonActionClosure<T>(action, details, metaData, addon),
                    OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(
                        new TelemetryAndLoggerClosure(),
                        UtilitiesV4.ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new GetAdaptersRequestClosure(), null)));
                // Always returns unit; the outcome of the tracking is not reported back to the
                // caller.
                return null;
            }
        }

        /// <summary>
        /// Sends an error entry. Name, id and message pass to the logger in that order, unchanged.
        /// </summary>
        [Serializable]
        internal sealed class LogErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogErrorClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke
                (string name, int id, string message)
            {
                logger.Error(name, id, message);
                return null;
            }
        }

        /// <summary>
        /// Same as LogErrorClosure, but calls the logger's Warn method.
        /// </summary>
        [Serializable]
        internal sealed class LogWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogWarnClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke
                (string name, int id, string message)
            {
                logger.Warn(name, id, message);
                return null;
            }
        }

        /// <summary>
        /// Same as LogErrorClosure, but calls the logger's Info method.
        /// </summary>
        [Serializable]
        internal sealed class LogInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogInfoClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke
                (string name, int id, string message)
            {
                logger.Info(name, id, message);
                return null;
            }
        }

        /// <summary>
        /// Same as LogErrorClosure, but calls the logger's Debug method.
        /// </summary>
        [Serializable]
        internal sealed class LogDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogDebugClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke
                (string name, int id, string message)
            {
                logger.Debug(name, id, message);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LogMessageClosure<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// The add-on whose Name and Id are read dynamically when the message is logged.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;
            /// <summary>
            /// The chosen level; its Tag decides which logger method Invoke calls.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            /// <summary>
            /// Message text, passed to the logger unchanged as the third argument.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;
        }
    }
}
