/*
 * Keeps the feature-update group policy settings (target release version and feature-update
 * deferral) in static fields and formats them as log sentences. ReadData fills the fields from
 * Windows Update registry values; the two Read methods can also be called directly with raw
 * values. The Get methods only format whatever was stored last, so they should run after a read.
 */
using Solrovio.WELRATO.Helper;
using Solrovio.WELRATO.UtilityClasses;
using static Solrovio.WELRATO.Consts.RegistryConsts.TargetReleaseVersionSettings;

namespace Solrovio.WELRATO
{
    internal static class FeatureUpdateGPOSettings
    {
        private static GPOSettingsState _targetReleaseVersionState;
        private static string _productVersion;
        private static string _targetReleaseVersionInfo;

        private static GPOSettingsState _deferFeatureUpdatesState;
        private static int? _deferFeatureUpdatesPeriodInDays;

        /// <summary>
        /// Reads all five registry values and stores them in one step, overwriting any earlier
        /// state.
        /// </summary>
        internal static void ReadData()
        {
            ReadTargetReleaseVersionData(
                RegistryScanner.GetWindowsUpdateValue(TargetReleaseVersionStateKeyItemName),
                RegistryScanner.GetWindowsUpdateValue(ProductVersionKeyItemName),
                RegistryScanner.GetWindowsUpdateValue(TargetReleaseVersionInfoKeyItemName));

            ReadDeferFeatureUpdatesData(
                RegistryScanner.GetWindowsUpdateValue(DeferFeatureUpdatesStateKeyItemName),
                RegistryScanner.GetWindowsUpdateValue(DeferFeatureUpdatesPeriodInDaysKeyItemName));
        }

        /// <summary>
        /// Takes raw registry objects. The state goes through
        /// ConvertRegistryValueToGpoSettingState, and the two strings keep null when the value is
        /// absent.
        /// </summary>
        internal static void ReadTargetReleaseVersionData(object targetReleaseVersionState, object productVersion, object targetReleaseVersionInfo)
        {
            _targetReleaseVersionState = ConvertRegistryValueToGpoSettingState(targetReleaseVersionState);

            _productVersion = productVersion?.ToString();
            _targetReleaseVersionInfo = targetReleaseVersionInfo?.ToString();
        }

        internal static void ReadDeferFeatureUpdatesData(object deferFeatureUpdatesState, object deferFeatureUpdatesPeriod)
        {
            _deferFeatureUpdatesState = ConvertRegistryValueToGpoSettingState(deferFeatureUpdatesState);
            // The "as int?" cast gives null for a missing value or for any value that is not a
            // boxed int, such as a string. In that case the day count is left out of the message.
            _deferFeatureUpdatesPeriodInDays = deferFeatureUpdatesPeriod as int?;
        }

        internal static string GetTargetReleaseVersionInfo()
        {
            // Each optional sentence is appended only when its string is non-empty. With only the
            // state known, the result is a single sentence.
            string message = "Feature update target release version is " + EnumHelper.GetEnumDescription(_targetReleaseVersionState) + ".";

            message += string.IsNullOrEmpty(_productVersion)
                ? string.Empty
                : " Feature update product version is set to: " + _productVersion + ".";
            message += string.IsNullOrEmpty(_targetReleaseVersionInfo)
                ? string.Empty
                : " Feature update target version is set to: " + _targetReleaseVersionInfo + ".";
            return message;
        }

        internal static string GetDeferFeatureUpdatesInfo()
        {
            string message = "Defer feature updates is " + EnumHelper.GetEnumDescription(_deferFeatureUpdatesState) + ".";
            // Example: a stored period of 30 adds " Defer feature updates is set to 30 days."
            message += _deferFeatureUpdatesPeriodInDays == null
                ? string.Empty
                : string.Format(" Defer feature updates is set to {0} days.", _deferFeatureUpdatesPeriodInDays);

            return message;
        }

        /// <summary>
        /// Null means NotConfigured, 1 means Enabled and any other int means Disabled. A value that
        /// is not a boxed int throws InvalidCastException when it is unboxed.
        /// </summary>
        private static GPOSettingsState ConvertRegistryValueToGpoSettingState(object value)
        {
            return value == null ? GPOSettingsState.NotConfigured : ((int)value == 1 ? GPOSettingsState.Enabled : GPOSettingsState.Disabled);
        }
    }
}
