/*
 * Registers the app's custom icon font with Plugin.Iconize. A static constructor fills a list that
 * pairs each te- key with the character that draws its glyph in the font file. The module class
 * hands that list, together with the font family, font name and file name, to the Iconize base
 * class. Reading Icons runs the static constructor first, so the list is complete by the time the
 * module constructor passes it on.
 */
using System.Collections.Generic;

namespace Plugin.Iconize.Fonts
{
    /// <summary>
    /// The property has no setter, but the list it returns is an ordinary List, so entries could
    /// still be added to it later.
    /// </summary>
    public static class TimesheetExpressIconsCollection
    {
		public static IList<IIcon> Icons { get; }

		/// <summary>
		/// Runs once, on first access to the class, before Icons is read.
		/// </summary>
		static TimesheetExpressIconsCollection()
        {
            Icons = new List<IIcon>();
            
			// This two-argument Add is an extension method, not List's own, and it turns the key
			// and character into an icon. Each character must match the glyph's position in the
			// font file exactly, or the key draws the wrong symbol or nothing. The list does not
			// reject a repeated key, so every key added must be new.
			Icons.Add("te-fingerprint", '\uf101');
			Icons.Add("te-clock", '\uf102');
			Icons.Add("te-stopwatch", '\uf103');
			Icons.Add("te-sms", '\uf104');
			Icons.Add("te-messaging", '\uf105');
			Icons.Add("te-settings", '\uf106');
			Icons.Add("te-chat", '\uf107');
			Icons.Add("te-export-csv", '\uf108');
			Icons.Add("te-download", '\uf109');
			Icons.Add("te-download-from-cloud", '\uf10a');
			Icons.Add("te-microsoft-excel", '\uf10b');
			Icons.Add("te-login", '\uf10c');
			Icons.Add("te-people", '\uf10d');
			Icons.Add("te-badge", '\uf10e');
			Icons.Add("te-future", '\uf10f');
			Icons.Add("te-list", '\uf110');
			Icons.Add("te-money", '\uf111');
			Icons.Add("te-cheap-2", '\uf112');
			Icons.Add("te-profile", '\uf113');
			Icons.Add("te-user", '\uf114');
			Icons.Add("te-business-report", '\uf115');
			Icons.Add("te-report-card", '\uf116');
			Icons.Add("te-graph-report", '\uf117');
			Icons.Add("te-food", '\uf118');
			Icons.Add("te-dining-room", '\uf119');
			Icons.Add("te-add-administrator", '\uf11a');
			Icons.Add("te-plus", '\uf11b');
			Icons.Add("te-camera", '\uf11c');
			Icons.Add("te-map-pinpoint", '\uf11d');
			Icons.Add("te-marker", '\uf11e');
			Icons.Add("te-save", '\uf11f');
			Icons.Add("te-delete", '\uf120');
			Icons.Add("te-trash", '\uf121');
			Icons.Add("te-delete-bin", '\uf122');
			Icons.Add("te-full-trash", '\uf123');
			Icons.Add("te-empty-trash", '\uf124');
			Icons.Add("te-clear-symbol", '\uf125');
			Icons.Add("te-add-user-group-man-man", '\uf126');
			Icons.Add("te-down-arrow", '\uf127');
			Icons.Add("te-add-image", '\uf128');
			Icons.Add("te-photo-gallery", '\uf129');
			Icons.Add("te-image", '\uf12a');
			Icons.Add("te-marker-2", '\uf12b');
			Icons.Add("te-chevron-down", '\uf12c');
			Icons.Add("te-chevron-down-2", '\uf12d');
			Icons.Add("te-chevron-up", '\uf12e');
			Icons.Add("te-chevron-up-2", '\uf12f');
			Icons.Add("te-play", '\uf130');
			Icons.Add("te-play-2", '\uf131');
			Icons.Add("te-stop", '\uf132');
			Icons.Add("te-stop-2", '\uf133');
			Icons.Add("te-bulleted-list", '\uf134');
			Icons.Add("te-remove-image", '\uf135');
			Icons.Add("te-multiple-choice", '\uf136');
			Icons.Add("te-checked", '\uf137');
			Icons.Add("te-checked-2", '\uf138');
			Icons.Add("te-checked-3", '\uf139');
			Icons.Add("te-circle", '\uf13a');
			Icons.Add("te-search-property", '\uf13b');
			Icons.Add("te-find-user-male", '\uf13c');
			Icons.Add("te-password", '\uf13d');
			Icons.Add("te-padlock", '\uf13e');
			Icons.Add("te-password-reset", '\uf13f');
			Icons.Add("te-signal", '\uf140');
			Icons.Add("te-signal-2", '\uf141');
			Icons.Add("te-ios", '\uf142');
			Icons.Add("te-submit-progress", '\uf143');
			Icons.Add("te-send-comment", '\uf144');
			Icons.Add("te-search-chat", '\uf145');
			Icons.Add("te-low-importance", '\uf146');
			Icons.Add("te-low-importance-2", '\uf147');
			Icons.Add("te-find-user-male-2", '\uf148');
			Icons.Add("te-search", '\uf149');
			Icons.Add("te-minus", '\uf14a');
			Icons.Add("te-group", '\uf14b');
			Icons.Add("te-edit-file", '\uf14c');
			Icons.Add("te-edit", '\uf14d');
			Icons.Add("te-wi-fi-off", '\uf14e');
			Icons.Add("te-error-cloud", '\uf14f');
			Icons.Add("te-airplane-mode-on", '\uf150');
			Icons.Add("te-offline", '\uf151');
			Icons.Add("te-online", '\uf152');
			Icons.Add("te-cloud", '\uf153');
			Icons.Add("te-upload-to-cloud", '\uf154');
			Icons.Add("te-cloud-lightning", '\uf155');
			Icons.Add("te-cloud-checked", '\uf156');
			Icons.Add("te-download-from-the-cloud", '\uf157');
			Icons.Add("te-send-to-cloud", '\uf158');
			Icons.Add("te-upload-to-the-cloud", '\uf159');
			Icons.Add("te-cloud-sync", '\uf15a');
			Icons.Add("te-cloud-backup-restore", '\uf15b');
			Icons.Add("te-cloud-backup-restore-2", '\uf15c');
			Icons.Add("te-cloud-alert", '\uf15d');
			Icons.Add("te-filter", '\uf15e');
			Icons.Add("te-filter-edit", '\uf15f');
			Icons.Add("te-icons8-ios", '\uf160');
			// Keys must be used exactly as written, trailing dashes included, because a lookup
			// compares the whole key string.
			Icons.Add("te-icons8-ios-1-", '\uf161');
			Icons.Add("te-icons8-group", '\uf162');
			Icons.Add("te-icons8-image-3-", '\uf163');
			Icons.Add("te-icons8-image-4-", '\uf164');
			Icons.Add("te-icons8-people", '\uf165');
			Icons.Add("te-icons8-people-1-", '\uf166');
			Icons.Add("te-download-mail", '\uf16b');
			Icons.Add("te-help", '\uf16c');
			Icons.Add("te-ok", '\uf16d');
			Icons.Add("te-ok-2", '\uf16e');
			Icons.Add("te-checkmark", '\uf16f');
			Icons.Add("te-checkmark-2", '\uf170');
			Icons.Add("te-checkmark-3", '\uf171');
			Icons.Add("te-outline", '\uf172');
			Icons.Add("te-menu-rounded", '\uf173');
			Icons.Add("te-menu-rounded-2", '\uf174');
			Icons.Add("te-menu", '\uf175');
			Icons.Add("te-full-screen", '\uf176');
			Icons.Add("te-full-screen-2", '\uf177');
			Icons.Add("te-full-page-view", '\uf178');
			Icons.Add("te-fit-to-width", '\uf179');
			Icons.Add("te-fit-to-width-2", '\uf17a');
			Icons.Add("te-map", '\uf17b');
			Icons.Add("te-map-2", '\uf17c');
			Icons.Add("te-map-marker", '\uf17d');
			Icons.Add("te-info", '\uf17e');
			Icons.Add("te-contract", '\uf17f');
			Icons.Add("te-certificate", '\uf180');
			Icons.Add("te-event-accepted", '\uf181');
			Icons.Add("te-map-editing", '\uf183');
			Icons.Add("te-treasure-map", '\uf184');
			Icons.Add("te-bar-chart", '\uf185');
			Icons.Add("te-combo-chart", '\uf186');
			Icons.Add("te-account", '\uf187');
			Icons.Add("te-pie-chart", '\uf188');
			Icons.Add("te-line-chart", '\uf189');
			Icons.Add("te-pie-chart-report", '\uf18a');
			Icons.Add("te-chart", '\uf18b');
			Icons.Add("te-fraction", '\uf18c');
			Icons.Add("te-alarm", '\uf18d');
			Icons.Add("te-no-reminders", '\uf18e');
			Icons.Add("te-notification", '\uf18f');
			Icons.Add("te-share", '\uf190');
			Icons.Add("te-clone", '\uf191');
			Icons.Add("te-connect", '\uf193');
			Icons.Add("te-forward-arrow", '\uf194');
			Icons.Add("te-outgoing-data", '\uf195');
			Icons.Add("te-group-task", '\uf196');
			Icons.Add("te-connected-people", '\uf197');
			Icons.Add("te-teamwork", '\uf198');
			Icons.Add("te-management", '\uf199');
			Icons.Add("te-cloud-share-symbol", '\uf19a');
			Icons.Add("te-link", '\uf19b');
			Icons.Add("te-up-3", '\uf19c');
			Icons.Add("te-down-3", '\uf19d');
			Icons.Add("te-todo-list", '\uf19e');
			Icons.Add("te-delete-link", '\uf19f');
			Icons.Add("te-add-link", '\uf1a0');
			Icons.Add("te-connect-undo", '\uf1a1');
			Icons.Add("te-connect-undo-2", '\uf1a2');
			Icons.Add("te-connect-undo-3", '\uf1a3');
			Icons.Add("te-connect-undo-4", '\uf1a4');
			Icons.Add("te-connect-undo-5", '\uf1a5');
			Icons.Add("te-connect-undo-6", '\uf1a6');
			Icons.Add("te-timer", '\uf1ab');
			Icons.Add("te-timer-white", '\uf1ac');
			Icons.Add("te-app-icon-white", '\uf1ad');
			Icons.Add("te-next-location", '\uf1ae');
			Icons.Add("te-next-location-2", '\uf1af');
			Icons.Add("te-next-location-3", '\uf1b0');
			Icons.Add("te-next-previous-location", '\uf1b1');
			Icons.Add("te-next-previous-location-2", '\uf1b2');
			Icons.Add("te-next-previous-location-3", '\uf1b3');
			Icons.Add("te-chevron-right", '\uf1b4');
			Icons.Add("te-chevron-left", '\uf1b5');
			Icons.Add("te-back-to", '\uf1b6');
			Icons.Add("te-next-page", '\uf1b7');
			Icons.Add("te-triangle-arrow", '\uf1b8');
			Icons.Add("te-where", '\uf1b9');
			Icons.Add("te-place-marker", '\uf1ba');
			Icons.Add("te-street-view", '\uf1bb');
			Icons.Add("te-google-maps-old", '\uf1bc');
			Icons.Add("te-star", '\uf1bd');
			Icons.Add("te-rating", '\uf1be');
			Icons.Add("te-rating-circled", '\uf1bf');
			Icons.Add("te-thumbs-up", '\uf1c0');
			// Last entry; new icons can be appended after it, each with a key not used above.
			Icons.Add("te-thumbs-down", '\uf1c1');
		}
	}

    /// <summary>
    /// Needs no members of its own; everything it uses comes from the base constructor arguments.
    /// </summary>
    public sealed class TimesheetExpressIconsModule : IconModule
    {
		/// <summary>
		/// The first three arguments name the font family, the font name and the font file the
		/// glyphs are drawn from, and the fourth is the key table. The file name must match the
		/// font file bundled with the app.
		/// </summary>
		public TimesheetExpressIconsModule() : base("timesheet-express-icons", "timesheet-express", "timesheet-express.ttf", TimesheetExpressIconsCollection.Icons)
        {
        }
    }
}
