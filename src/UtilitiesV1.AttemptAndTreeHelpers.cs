/*
 * Counts attempts in app state and wraps device-tree lookups as F# functions. NextAttempt reads a
 * counter by key, moves it through "1", "2" and "3", saves each step, and either optionally logs
 * telemetry or returns a MaxAttemptsReached message through Utilities.either.Bind. HasKey,
 * FlattenProperty and FindInChildren return curried FSharpFunc values; FindInChildren takes a
 * state and then a child, the shape of a fold step.
 */
using System;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal static FSharpChoice<Unit, Utilities.ChoiceMessage> NextAttempt<T>(
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
            T addon,
            bool trackAction,
            IAppStateDataStoreAdapterV1 appstate,
            string maxAttemptKey)
        {
            // A null entry means the key was never stored, so this call is the first attempt.
            var current = appstate.RequestEntry(maxAttemptKey);
            FSharpChoice<string, Utilities.ChoiceMessage> attempt;

            if (current == null)
            {
                appstate.AddEntry(maxAttemptKey, "1");
                attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("1");
            }
            else if (string.Equals(current.Value, "1"))
            {
                appstate.AddEntry(maxAttemptKey, "2");
                attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("2");
            }
            else if (string.Equals(current.Value, "2"))
            {
                appstate.AddEntry(maxAttemptKey, "3");
                attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("3");
            }
            else
            {
                // Any other stored value, "3" or unexpected text, stops here without writing; so
                // the fourth call fails, and so does every later one.
                attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(
                    Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                        Utilities.AddonActionStrings.MaxAttemptsReached, null, null)));
            }

            // Bind runs the lambda only for a count; the MaxAttemptsReached message passes through
            // unchanged.
            return Utilities.either.Bind<string, Utilities.ChoiceMessage, Unit>(attempt, FSharpFunc<string, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter(count =>
            {
                // F# represents unit as null, so the result is the same whether or not telemetry
                // runs.
                Unit tracked = null;
                if (trackAction)
                {
                    // Key "k" at attempt 2 gives the detail "k_2".
                    var details = FSharpOption<string>.Some(string.Format("{0}_{1}", maxAttemptKey, count));
                    tracked = telemetryFunction
                        .Invoke(Utilities.AddonActionStrings.SetAppstateValue)
                        .Invoke(details)
                        .Invoke(null)
                        .Invoke(addon);
                }
                return Utilities.either.Return<Unit, Utilities.ChoiceMessage>(tracked);
            }));
        }

        /// <summary>
        /// Both sides are trimmed and lowercased, so " Name" matches "name".
        /// </summary>
        internal static FSharpFunc<DevicePropertyV1, bool> HasKey(string key)
        {
            return FSharpFunc<DevicePropertyV1, bool>.FromConverter(prop =>
                string.Equals(prop.key.Trim().ToLowerInvariant(), key.Trim().ToLowerInvariant()));
        }

        internal static FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>> FlattenProperty()
        {
            return FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>>.FromConverter(property => FlattenPropertyTreeV1(property));
        }

        internal static FSharpFunc<FSharpOption<string>, FSharpFunc<DeviceV1, FSharpOption<string>>> FindInChildren(string key)
        {
            return FSharpFunc<FSharpOption<string>, FSharpFunc<DeviceV1, FSharpOption<string>>>.FromConverter(prevState =>
                FSharpFunc<DeviceV1, FSharpOption<string>>.FromConverter(nextChild =>
                {
                    // A null option is None: keep searching; once a value is found, later children
                    // are skipped and it is passed on.
                    if (prevState == null)
                    {
                        return FindDeviceTreePropV1(key, nextChild);
                    }
                    return FSharpOption<string>.Some(prevState.Value);
                }));
        }
    }
}
