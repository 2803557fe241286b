// String resources of the rollback, certificate and file-depot screens, in the pattern of
// Resources.Designer.cs; values are in Resources.resx.
namespace ErrorReportV2.Properties {
    public partial class Resources {
        public static string ConnectionTestStep1CloudConnectionError => ResourceManager.GetString("ConnectionTestStep1CloudConnectionError", Culture);
        public static string ConnectionTestStep1CloudConnectionSuccess => ResourceManager.GetString("ConnectionTestStep1CloudConnectionSuccess", Culture);
        public static string LoginInfoCertificateSMode => ResourceManager.GetString("LoginInfoCertificateSMode", Culture);
        public static string certificateSModeCouldNotRemoved => ResourceManager.GetString("certificateSModeCouldNotRemoved", Culture);
        public static string certificateSModeCreatedBy => ResourceManager.GetString("certificateSModeCreatedBy", Culture);
        public static string certificateSModeDeactUntil => ResourceManager.GetString("certificateSModeDeactUntil", Culture);
        public static string certificateSModeReallyActivated => ResourceManager.GetString("certificateSModeReallyActivated", Culture);
        public static string certificateSModeRemoveEntry => ResourceManager.GetString("certificateSModeRemoveEntry", Culture);
        public static string certificateSModeTimerRemaining => ResourceManager.GetString("certificateSModeTimerRemaining", Culture);
        public static string certificateSModeValidUn => ResourceManager.GetString("certificateSModeValidUn", Culture);
        public static string dateTimePickerEnterValidHour => ResourceManager.GetString("dateTimePickerEnterValidHour", Culture);
        public static string dateTimePickerEnterValidMinute => ResourceManager.GetString("dateTimePickerEnterValidMinute", Culture);
        public static string dateTimePickerSelectDate => ResourceManager.GetString("dateTimePickerSelectDate", Culture);
        public static string dateTimePickerSelectFutureDate => ResourceManager.GetString("dateTimePickerSelectFutureDate", Culture);
        public static string dateTimePickerSelectFutureTime => ResourceManager.GetString("dateTimePickerSelectFutureTime", Culture);
        public static string occConnectorNotFound => ResourceManager.GetString("occConnectorNotFound", Culture);
        public static string containerIdNotFound => ResourceManager.GetString("containerIdNotFound", Culture);
        public static string fdTesterNoFileDepot => ResourceManager.GetString("fdTesterNoFileDepot", Culture);
        public static string errorGeneric => ResourceManager.GetString("errorGeneric", Culture);
        public static string fdTesterError => ResourceManager.GetString("fdTesterError", Culture);
        public static string fdTesterNewTestCreateNew => ResourceManager.GetString("fdTesterNewTestCreateNew", Culture);
        public static string fdTesterNewTestEdit => ResourceManager.GetString("fdTesterNewTestEdit", Culture);
        public static string fdTesterNewTestInvalidIterations => ResourceManager.GetString("fdTesterNewTestInvalidIterations", Culture);
        public static string fdTesterNewTestInvalidMaxAgeMS => ResourceManager.GetString("fdTesterNewTestInvalidMaxAgeMS", Culture);
        public static string fdTesterNewTestSave => ResourceManager.GetString("fdTesterNewTestSave", Culture);
        public static string fdTesterNewTestUrlInvalid => ResourceManager.GetString("fdTesterNewTestUrlInvalid", Culture);
        public static string fdTesterNewTestUrlNoHttp => ResourceManager.GetString("fdTesterNewTestUrlNoHttp", Culture);
        public static string fdTesterStep2Connecting => ResourceManager.GetString("fdTesterStep2Connecting", Culture);
        public static string fdTesterStep2InProgress => ResourceManager.GetString("fdTesterStep2InProgress", Culture);
        public static string fdTesterStep2Successful => ResourceManager.GetString("fdTesterStep2Successful", Culture);
        public static string fdTesterStep2TestStopped => ResourceManager.GetString("fdTesterStep2TestStopped", Culture);
        public static string fdTesterSuccess => ResourceManager.GetString("fdTesterSuccess", Culture);
        public static string fdTesterUnexpectedError => ResourceManager.GetString("fdTesterUnexpectedError", Culture);
        public static string fdTesterUrlExists => ResourceManager.GetString("fdTesterUrlExists", Culture);
        public static string flyoutLoginTitle => ResourceManager.GetString("flyoutLoginTitle", Culture);
        public static string liveLogViewerMenuItemClose => ResourceManager.GetString("liveLogViewerMenuItemClose", Culture);
        public static string liveLogViewerOpenFileDialogTitle => ResourceManager.GetString("liveLogViewerOpenFileDialogTitle", Culture);
        public static string mainWindowSave => ResourceManager.GetString("mainWindowSave", Culture);
        public static string rollbackNoFurtherInformation => ResourceManager.GetString("rollbackNoFurtherInformation", Culture);
        public static string rollbackStep2DescriptionError => ResourceManager.GetString("rollbackStep2DescriptionError", Culture);
        public static string rollbackStep2DescriptionSuccess => ResourceManager.GetString("rollbackStep2DescriptionSuccess", Culture);
        public static string rollbackStep2TitleError => ResourceManager.GetString("rollbackStep2TitleError", Culture);
        public static string rollbackStep2TitleSuccess => ResourceManager.GetString("rollbackStep2TitleSuccess", Culture);
        public static string rollbackUnknown => ResourceManager.GetString("rollbackUnknown", Culture);
    }
}
