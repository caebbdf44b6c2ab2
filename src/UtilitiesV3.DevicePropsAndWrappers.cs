/*
 * Finds device properties by key anywhere in a device's nested property tree, and reads the
 * localized string of a matching property. The remaining methods expose the V1
 * download-permission, proxy and ETag helpers under V3 names and pass their arguments straight
 * through.
 */
using System.Linq;
using System.Net;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using AddOn.Interfaces.V1;
using IReaverAdapter.V3;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        public static FSharpList<DevicePropertyV3> FindDeviceTreePropsV3(string key, DeviceV3 device)
        {
            // Each top-level property is flattened first, so nested entries are searched too. Keys
            // are trimmed and lower-cased on both sides, so " Model " matches "model". Every match
            // is kept, in the order the flattening yields them.
            return ListModule.OfSeq(
                device.properties
                    .SelectMany(v => FlattenPropertyTreeV3(v))
                    .Where(prop => string.Equals(prop.key.Trim().ToLowerInvariant(), key.Trim().ToLowerInvariant())));
        }

        public static FSharpOption<string> FindDeviceTreePropStringV3(string key, DeviceV3 device)
        {
            FSharpOption<DevicePropertyValueV3> propVal = FindDeviceTreePropV3(key, device);
            // At runtime an F# None option is null, so this null test is the None check.
            return propVal == null
                ? FSharpOption<string>.None
                : FSharpOption<string>.Some(propVal.Value.LocalizedString);
        }

        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadAllowedV3(IAppStateDataStoreAdapterV1 appstate)
        {
            return UtilitiesV1.DownloadAllowedV1(appstate);
        }

        public static FSharpOption<Utilities.ProxySettings> GetProxySettingsV3(IAppStateDataStoreAdapterV1 appstate)
        {
            return UtilitiesV1.GetProxySettingsV1(appstate);
        }

        public static FSharpOption<WebProxy> CreateWebProxyV3(IAppStateDataStoreAdapterV1 appstate)
        {
            return UtilitiesV1.CreateWebProxyV1(appstate);
        }

        /// <summary>
        /// The V1 result is returned unchanged: the first choice holds a string and the second
        /// holds a ChoiceMessage.
        /// </summary>
        public static FSharpChoice<string, Utilities.ChoiceMessage> ETagRequestV3(string url, IAppStateDataStoreAdapterV1 appstate)
        {
            return UtilitiesV1.ETagRequestV1(url, appstate);
        }
    }
}
