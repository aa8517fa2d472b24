using DentalShareCommunication.DentalShareWS;

namespace DentalShareDownload
{
    /// <summary>
    /// Order matters: StateText uses "&lt;" against Canceled, so inserting a state moves the
    /// cancellable range.
    /// </summary>
    public enum   DownloadState
    {
        /// <summary>Neu: DS-Status unbekannt</summary>
        New,
        /// <summary>Bereit zum Starten</summary>
        Queued,
        /// <summary>Wird übertragen</summary>
        Download,
        /// <summary>Transfer beendet, Integritätsprüfung ausstehend.</summary>
        Downloaded,
        /// <summary>Integrität verifiziert</summary>
        Validated,
        /// <summary>Wartet auf den Verbindungsaufbau</summary>
        Wait,
        /// <summary>Wird nach Fehler wiederholt</summary>
        Retry,
        /// <summary>Übertragung fehlgeschlagen, unvollständige Datei</summary>
        Failed,
        /// <summary>Übertragung wurde gestoppt, Load = false gesetzt</summary>
        Stopped,
        /// <summary>Prüfsummenwert nicht abgleichbar.</summary>
        Invalid,
        /// <summary>Übertragung wurde abgebrochen und unvollständige Datei wurde gelöscht</summary>
        Canceled,
        /// <summary>Kontakt mit Master-Server wurde gekappt</summary>
        Blocked,
        /// <summary>Datei auf dem Server gelöscht</summary>
        Deleted,
        /// <summary>Transfer war erfolgreich</summary>
        Finished
    };

    public enum   ConfirmationResult
    {
        None =  0,
        Cancel = 2,
        Yes = 6,
        No = 7,
        /// <summary>
        /// ForAll is a flag added to an answer: YesForAll = 16 + 6 = 22, NoForAll = 16 + 7 = 23.
        /// Because answers stay below 16, (value &amp; ForAll) tests the flag.
        /// </summary>
        ForAll = 16,
        YesForAll = ForAll + Yes,
        NoForAll = ForAll + No
    }

    internal enum DownloadContinueCode
    {
        /// <summary>
        /// Zero, so an unset code reads as Undefined.
        /// </summary>
        Undefined = 0,
        Continue,
        Login,
        Retry,
        Wait,
        Stop
    }
}
