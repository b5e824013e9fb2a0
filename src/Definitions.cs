

namespace CALBEREL.Atlas.TelephonyJournal
{
    /// <summary>
    /// Eine Auflistung der Möglichen Job-IDs, die im TelephonyJournalModul per QueueJob bereitgestellt werden.
    /// </summary>
    public enum JobID
    {
        /// <summary>
        /// Startet das Telephony-Modul mit allen nötigen Funktionen.<br />
        /// <br />
        /// Es müssen alle anderen Module\Services die mit diesem
        /// Modul kommunizieren wollen vollständig gestartet sein,
        /// bevor dieser Job ausgeführt wird, ansonsten stürzt die Anwendung
        /// unkontrolliert ab.
        /// </summary>
        Start = 0,

        /// <summary>
        /// Stoppt die überwachung auf neue Journaleinträge, sowie das
        /// für den Benutzer relevante registerhandling.<br />
        /// <br />
        /// Sollte beim DeInitalizing eines Adapters ausgeführt werden.
        /// </summary>
        Stop = 1,

        /// <summary>
        /// Stopt das Telephony-Modul und zeight ein Informations-Dialog an.<br />
        /// <br />
        /// Sollte von abhängigen Modulen im Fehlerfall aufgerufen werden.
        /// Dabei muss die ErrorMessage angeben werden.
        /// </summary>
        ErrorStop = 2,

        /// <summary>
        /// Setzt den genereinen Anwendungsstatus des TelephonyJournal-Modul auf den angegebenen Wert.<br />
        /// <br />
        /// bsp.: Allgemein (GL0_1) oder nicht im GL_0_1.
        /// </summary>
        SetState = 3,

        /// <summary>
        /// Löscht die zwischengespeicherten Zustandsinformationen, die aus dem lokalem Profil geladen wurden.
        /// </summary>
        ClearStateInfo = 4,

        /// <summary>
        /// Fügt ein neuen RootFolder für die Anwendung hinzu.<br />
        /// <br />
        /// Der Ordner wird im Falle eines neuen Journaleintrages mit den
        /// verfügbaren Journalfoldern ausgewertet.<br />
        /// <br />
        /// Ein JournalFolder gibt an, das bei einem vorhandergensein des Ordners beim Anlegen
        /// eines neuen Eintrages geprüft wird, ob die aktuell gearbeitete Leitung dort vorhanden ist.
        /// Als Ordner wird hier ein Ordner mit dem Namen XPhone verlangt.
        /// </summary>
        JournalFolderAdd = 5,

        /// <summary>
        /// Entfernt ein bisher registrierten RootFolder der Anwendung.
        /// </summary>
        JournalFolderRemove = 6,

        /// <summary>
        /// Aktuallisiert eine Registrierung für einen RootFolder der Anwendung.<br />
        /// <br />
        /// Dabei wird mit dem RootGuid die bisher hinterlegte Gruppe gesucht und
        /// gegen den neuen Wert ausgetauscht.<BR />
        /// <BR />
        /// Diese Funktion wird im AtlasClient nicht verwendet.
        /// </summary>
        JournalFolderUpdate = 7,

        /// <summary>
        /// Eine neue Virtuelle Leitung kommt dazu.
        /// </summary>
        VirtualLineAdd = 8,

        /// <summary>
        /// Eine Virtuelle Leitung muss entfernt werden.
        /// </summary>
        VirtualLineRemove = 9,

        /// <summary>
        /// Öffnet ein Telephony-Channel für die angegebene Virtuallinie.
        /// </summary>
        VirtualLineOpen = 10,
    }

    /// <summary>
    /// Wird vor dem Ausführen eines Jobs aufgerufen.
    /// </summary>
    public delegate bool OnPreExecuteJobEventHandler(Job a_job);
}
