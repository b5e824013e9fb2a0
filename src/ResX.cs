/*
 * Gives typed static access to localized text in the "TelephonyJournalSrvExport" resource table
 * through ATResourceServices and ATResourceString. Each key appears twice. One member returns a
 * finished string at the call. Its Obj twin constructs a new ATResourceString from the same table
 * name, key and arguments. Keys without arguments are properties that call GetString. Keys with
 * arguments are methods that put their parameters, in order, into an object array for Format.
 */
namespace CALBEREL.Atlas.TelephonyJournal
{
    /// <summary>
    /// Holds no state and caches nothing, so each read or call does a fresh lookup against the
    /// current resources. The table name is a literal repeated on every line, so renaming the table
    /// means editing each of them.
    /// </summary>
    internal sealed class ResX 
    {
        /// <summary>
        /// Two-argument form: arg0 goes to index 0 and arg1 to index 1 of the array handed to
        /// Format. Swapping the arguments at a call site therefore swaps them in the array the
        /// resource receives.
        /// </summary>
        public static string Ids_Log_ExecuteJob(object arg0, object arg1) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_log_ExecuteJob", new object[]{arg0, arg1});}
		/// <summary>
		/// Builds a new ATResourceString from the same table, key and argument array as the string
		/// form above, instead of formatting here. When editing, keep the key literal identical in
		/// both twins, or the two forms will drift apart.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ExecuteJobObj(object arg0, object arg1) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_log_ExecuteJob", new object[]{arg0, arg1});}
		/// <summary>
		/// Single-argument form: the one parameter becomes the only element of the array passed to
		/// Format.
		/// </summary>
		public static string Ids_Log_Shutdown(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_log_Shutdown", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ShutdownObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_log_Shutdown", new object[]{arg0});}
		/// <summary>
		/// Same shape as the line above: one argument wrapped in a one-element array for its own
		/// key.
		/// </summary>
		public static string Ids_Log_DBAccessTime(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_log_DBAccessTime", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_DBAccessTimeObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_log_DBAccessTime", new object[]{arg0});}
		/// <summary>
		/// An argument-free key is exposed as a property whose getter calls GetString with no
		/// argument array, unlike the methods that go through Format.
		/// </summary>
		public static string Ids_EntryTypeCall { get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_EntryTypeCall");} }
		/// <summary>
		/// Each read of an Obj property constructs a new ATResourceString, so two reads give two
		/// distinct instances carrying the same table and key.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_EntryTypeCallObj { get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_EntryTypeCall");} }
		/// <summary>
		/// The member is named Ids_DefaultState but passes the key "ids_defaultState". Lookup uses
		/// only the literal, so renaming the member does not change which resource is read, and
		/// editing the literal does.
		/// </summary>
		public static string Ids_DefaultState(object arg0, object arg1) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_defaultState", new object[]{arg0, arg1});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DefaultStateObj(object arg0, object arg1) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_defaultState", new object[]{arg0, arg1});}
		/// <summary>
		/// Takes the most arguments of any member here. The six values map in parameter order to
		/// indexes 0 through 5. For example, a call with (a, b, c, d, e, f) passes the array {a, b,
		/// c, d, e, f}, and leaving one out fails at compile time.
		/// </summary>
		public static string Ids_JournalCacheState(object arg0, object arg1, object arg2, object arg3, object arg4, object arg5) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_JournalCacheState", new object[]{arg0, arg1, arg2, arg3, arg4, arg5});}
		/// <summary>
		/// Mirrors the six-argument string form. The same six parameters, in the same order, go
		/// into the array stored with the key.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_JournalCacheStateObj(object arg0, object arg1, object arg2, object arg3, object arg4, object arg5) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_JournalCacheState", new object[]{arg0, arg1, arg2, arg3, arg4, arg5});}
		/// <summary>
		/// One argument for the job error-stop text, passed as a one-element array to Format.
		/// </summary>
		public static string Ids_Job_ErrorStop(object arg0) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_job_ErrorStop", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Job_ErrorStopObj(object arg0) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_job_ErrorStop", new object[]{arg0});}
		/// <summary>
		/// Module description, display name and log category description below are three separate
		/// argument-free keys, each read through GetString.
		/// </summary>
		public static string Ids_ModuleDescr {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_ModuleDescr");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ModuleDescrObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_ModuleDescr");}}
		public static string Ids_ModuleDisplayName {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_ModuleDisplayName");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ModuleDisplayNameObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_ModuleDisplayName");}}
		public static string Ids_LogCategory_ModuleDescr {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_LogCategory_ModuleDescr");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogCategory_ModuleDescrObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_LogCategory_ModuleDescr");}}
		/// <summary>
		/// One-argument text key; whatever object the caller passes is placed unchanged into the
		/// array.
		/// </summary>
		public static string Ids_Log_Text(object arg0) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_log_Text", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_TextObj(object arg0) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_log_Text", new object[]{arg0});}
		/// <summary>
		/// The popup keys from here on use a lower-case letter after "ids_" in the literal,
		/// although the member names are capitalized.
		/// </summary>
		public static string Ids_PopupAnswer {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupAnswer");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupAnswerObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupAnswer");}}
		public static string Ids_PopupClose {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupClose");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupCloseObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupClose");}}
		public static string Ids_PopupNoContactText {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupNoContactText");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupNoContactTextObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupNoContactText");}}
		public static string Ids_PopupPickup {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupPickup");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupPickupObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupPickup");}}
		/// <summary>
		/// Header1 and Header2 are distinct keys with separate properties; neither refers to the
		/// other.
		/// </summary>
		public static string Ids_PopupPickupHeader1 {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupPickupHeader1");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupPickupHeader1Obj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupPickupHeader1");}}
		public static string Ids_PopupPickupHeader2 {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupPickupHeader2");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupPickupHeader2Obj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupPickupHeader2");}}
		/// <summary>
		/// Pickup text is exposed only as the numbered key "ids_popupPickupText2". No other pickup
		/// text key is referenced in this class.
		/// </summary>
		public static string Ids_PopupPickupText2 {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupPickupText2");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupPickupText2Obj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupPickupText2");}}
		public static string Ids_PopupNoNumber {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_popupNoNumber");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PopupNoNumberObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_popupNoNumber");}}
		/// <summary>
		/// The rights keys come as four independent lookups: Modify and Read, each with a matching
		/// Descr key. Each has a string property and an Obj property.
		/// </summary>
		public static string Ids_RightMissedCallConfigModify {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigModify");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightMissedCallConfigModifyObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigModify");}}
		public static string Ids_RightMissedCallConfigModifyDescr {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigModifyDescr");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightMissedCallConfigModifyDescrObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigModifyDescr");}}
		public static string Ids_RightMissedCallConfigRead {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigRead");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightMissedCallConfigReadObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigRead");}}
		public static string Ids_RightMissedCallConfigReadDescr {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigReadDescr");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightMissedCallConfigReadDescrObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_rightMissedCallConfigReadDescr");}}
		/// <summary>
		/// Log category description for missed-call alerts, read without arguments like the module
		/// log category above.
		/// </summary>
		public static string Ids_LogCategory_MissedCallAlertDescr {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_LogCategory_MissedCallAlertDescr");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogCategory_MissedCallAlertDescrObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_LogCategory_MissedCallAlertDescr");}}
		/// <summary>
		/// Three-argument form: arg0, arg1 and arg2 fill indexes 0, 1 and 2 of the array in that
		/// order.
		/// </summary>
		public static string Ids_ExcCouldNotGetLanguageSettings(object arg0, object arg1, object arg2) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_excCouldNotGetLanguageSettings", new object[]{arg0, arg1, arg2});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ExcCouldNotGetLanguageSettingsObj(object arg0, object arg1, object arg2) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_excCouldNotGetLanguageSettings", new object[]{arg0, arg1, arg2});}
		/// <summary>
		/// Single-argument form for the invalid user GUID text. The caller's object is passed as
		/// is, with no conversion to string here.
		/// </summary>
		public static string Ids_ExcMissedCallAlertInvalidUserGuid(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_excMissedCallAlertInvalidUserGuid", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ExcMissedCallAlertInvalidUserGuidObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_excMissedCallAlertInvalidUserGuid", new object[]{arg0});}
		/// <summary>
		/// Argument-free key read through GetString on every access.
		/// </summary>
		public static string Ids_MissedCall_Unknown {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_MissedCall_Unknown");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCall_UnknownObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCall_Unknown");}}
		/// <summary>
		/// Three-argument form for the missed-call mail saving error, filling indexes 0 to 2 in
		/// parameter order.
		/// </summary>
		public static string Ids_MissedCallMailErrorWhileSaving(object arg0, object arg1, object arg2) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_MissedCallMailErrorWhileSaving", new object[]{arg0, arg1, arg2});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCallMailErrorWhileSavingObj(object arg0, object arg1, object arg2) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCallMailErrorWhileSaving", new object[]{arg0, arg1, arg2});}
		/// <summary>
		/// Two-argument form for the send-mail failure text: arg0 is index 0 and arg1 is index 1.
		/// </summary>
		public static string Ids_MissedCall_CouldNotSendMail(object arg0, object arg1) {return 	CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_MissedCall_CouldNotSendMail", new object[]{arg0, arg1});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCall_CouldNotSendMailObj(object arg0, object arg1) {return 	new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCall_CouldNotSendMail", new object[]{arg0, arg1});}
		/// <summary>
		/// Enabled-state text takes one argument. The Activated and Deactivated keys below are
		/// separate lookups, and nothing in this class combines them with this key.
		/// </summary>
		public static string Ids_MissedCall_EnabledState(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCall_EnabledStateObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState", new object[]{arg0});}
		/// <summary>
		/// Argument-free key; the getter does a fresh GetString lookup each time it is read.
		/// </summary>
		public static string Ids_MissedCall_EnabledState_Activated {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState_Activated");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCall_EnabledState_ActivatedObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState_Activated");}}
		public static string Ids_MissedCall_EnabledState_Deactivated {get { return CALBEREL.Atlas.Resource.ATResourceServices.GetString("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState_Deactivated");}}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MissedCall_EnabledState_DeactivatedObj {get { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_MissedCall_EnabledState_Deactivated");}}
		/// <summary>
		/// The client added, client removed, journal DB, journal event and send-entry keys from
		/// here on each take one argument passed as a one-element array.
		/// </summary>
		public static string Ids_ClientAddedException(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_clientAddedException", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ClientAddedExceptionObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_clientAddedException", new object[]{arg0});}
		public static string Ids_ClientRemovedException(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_clientRemovedException", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ClientRemovedExceptionObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_clientRemovedException", new object[]{arg0});}
		/// <summary>
		/// Lower-case "get" in the key literal, in contrast to the member name.
		/// </summary>
		public static string Ids_GetJournalFromDBException(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_getJournalFromDBException", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_GetJournalFromDBExceptionObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_getJournalFromDBException", new object[]{arg0});}
		public static string Ids_JournalEventException(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_journalEventException", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_JournalEventExceptionObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_journalEventException", new object[]{arg0});}
		/// <summary>
		/// One argument for the send-to-client text, forwarded unchanged in a one-element array.
		/// </summary>
		public static string Ids_SendJournalEntryToClient(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_sendJournalEntryToClient", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_SendJournalEntryToClientObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_sendJournalEntryToClient", new object[]{arg0});}
		/// <summary>
		/// The two call-history transfer keys each take one argument and differ only in their key
		/// literal.
		/// </summary>
		public static string Ids_CallHistory_TransferConnect(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_CallHistory_TransferConnect", new object[]{arg0});}
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CallHistory_TransferConnectObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_CallHistory_TransferConnect", new object[]{arg0});}
		public static string Ids_CallHistory_TransferNoConnect(object arg0) { return CALBEREL.Atlas.Resource.ATResourceServices.Format("TelephonyJournalSrvExport", "ids_CallHistory_TransferNoConnect", new object[]{arg0});}
		/// <summary>
		/// Last Obj twin. Like the others, it returns a new ATResourceString built from the table
		/// name, key and the one-element argument array.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CallHistory_TransferNoConnectObj(object arg0) { return new CALBEREL.Atlas.Resource.ATResourceString("TelephonyJournalSrvExport", "ids_CallHistory_TransferNoConnect", new object[]{arg0});}
    }

}
