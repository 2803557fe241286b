using System.Threading;

namespace QuaneVex.Notifier.UserControls
{
    /// <summary>
    /// The texts of the restart notices, in German on a German UI culture and in English
    /// otherwise (the rule of Logic.getLanguage). 329's ForceRestartManager passes restartMessage
    /// to the Windows shutdown call.
    /// </summary>
    public static class NotifierLanguageData
    {
        private static bool German =>
            Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() == "de";

        public static string restartMessage => German
            ? "Der Rechner wird neu gestartet, um Updates zu installieren."
            : "The computer restarts to install updates.";

        public static string restartHeader => German ? "Neustart erforderlich" : "Restart required";

        public static string rebootRequiredText => German
            ? "Es wurden Updates installiert. Bitte starten Sie den Rechner neu, um die Installation abzuschließen."
            : "Updates have been installed. Please restart the computer to complete the installation.";

        public static string forceRestartText => German
            ? "Um Updates abzuschließen, wird der Rechner um {0} neu gestartet. Bitte speichern Sie Ihre Arbeit."
            : "To complete updates, the computer will restart at {0}. Please save your work.";

        public static string remainingText => German ? "Verbleibende Zeit: {0}" : "Time remaining: {0}";

        public static string restartingText => German ? "Der Rechner wird jetzt neu gestartet." : "The computer is restarting now.";

        public static string postponedText => German ? "Neustart verschoben auf {0}." : "Restart postponed to {0}.";

        public static string restartNowButton => German ? "Jetzt neu starten" : "Restart now";

        public static string laterButton => German ? "Später" : "Later";

        public static string postponeButton => German ? "Verschieben um" : "Postpone by";

        public static string closeButton => German ? "Schließen" : "Close";

        public static string sentBy => German ? "Diese Nachricht wurde gesendet von: {0}" : "This message was sent by: {0}";

        public static string hotline => German ? "Bei Fragen wenden Sie sich bitte an: {0}" : "For questions please contact: {0}";

        public static string restartFailed => German
            ? "Der Neustart konnte nicht ausgelöst werden. Bitte starten Sie das System manuell neu."
            : "The reboot could not be triggered. Please reboot manually.";

        public static string upgradeReadyHeader => German ? "Upgrade bereit" : "Upgrade ready";

        public static string upgradeReadyText => German
            ? "Das Windows-Upgrade ist vorbereitet. Starten Sie den Rechner neu, um es abzuschließen."
            : "The Windows upgrade is prepared. Restart the computer to complete it.";
    }
}
