/*
 * The interface texts in English and Arabic. The setting lang = "ar" picks Arabic, which also lays
 * the windows out right to left. A key with no text gives the key itself, so a missing text shows
 * up on the screen instead of failing.
 */
using System.Collections.Generic;

namespace SimplePOS
{
    /// <summary>Interface texts by key, in the till's language.</summary>
    public static class L
    {
        /// <summary>
        /// The setting is read again on every call, so a change of lang shows in the next text
        /// looked up. The match is exact: "ar" picks Arabic, while "AR", " ar" or an empty setting
        /// give English.
        /// </summary>
        public static bool IsArabic { get { return Store.Settings.Get("lang", "") == "ar"; } }
        /// <summary>
        /// Right-to-left layout follows the language alone, so Arabic is the only language laid out
        /// right to left.
        /// </summary>
        public static bool IsRtl { get { return IsArabic; } }

        /// <summary>string.Format of the key's text with the arguments; an unknown key gives the key.</summary>
        public static string T(string key, params object[] args)
        {
            string[] t;
            // An unknown key comes back as it is, and any arguments are dropped unformatted. Keys
            // match case-sensitively, so "OK" is not "ok".
            if (!Texts.TryGetValue(key, out t)) return key;
            // Each entry holds English at index 0 and Arabic at index 1, the order Load builds
            // them in.
            string s = IsArabic ? t[1] : t[0];
            // Without arguments the text comes back unformatted, placeholders included:
            // T("approve_for") gives "Manager approval: {0}". With arguments, the invariant
            // culture formats them, so 12.5 appears as "12.5" in both languages. The caller must
            // pass at least as many arguments as the text's highest placeholder needs.
            // T("update_offer", "2", "1") lacks {2}, and string.Format then throws a
            // FormatException.
            return args == null || args.Length == 0 ? s : string.Format(Fmt.Inv, s, args);
        }

        // key, English, Arabic.
        static readonly Dictionary<string, string[]> Texts = Load(new[]
        {
            "ok", "OK", "موافق",
            "cancel", "Cancel", "إلغاء",
            "close", "Close", "إغلاق",
            "yes", "Yes", "نعم",
            "no", "No", "لا",
            "error", "Something went wrong", "حدث خطأ",
            "name", "Name", "الاسم",
            "password", "Password", "كلمة المرور",
            "confirm_password", "Confirm password", "تأكيد كلمة المرور",
            "login", "Sign in", "تسجيل الدخول",
            "admin_login", "Manager approval", "موافقة المدير",
            "approve_for", "Manager approval: {0}", "موافقة المدير: {0}",
            "role_admin", "Manager", "مدير",
            "role_cashier", "Cashier", "كاشير",
            "wrong_password", "Wrong password.", "كلمة المرور غير صحيحة.",
            "login_too_many", "Too many wrong tries. Try again in {0} minutes.", "محاولات خاطئة كثيرة. حاول مرة أخرى بعد {0} دقائق.",
            "card_login", "Card", "البطاقة",
            "card_login_hint", "Or swipe your staff card.", "أو مرّر بطاقة الموظف.",
            "card_unknown", "This card is not known.", "هذه البطاقة غير معروفة.",
            "card_not_admin", "This card is not a manager's.", "هذه البطاقة ليست لمدير.",
            "sc_login_user", "Choose the account", "اختيار الحساب",
            "sc_login_enter", "Sign in", "تسجيل الدخول",
            "sc_login_card", "Sign in with a staff card", "الدخول ببطاقة الموظف",
            "shortcuts", "Keyboard shortcuts", "اختصارات لوحة المفاتيح",
            "admin_blank_prompt", "This manager account has no password. Set one now?", "حساب المدير هذا بلا كلمة مرور. هل تريد تعيين واحدة الآن؟",
            "welcome_admin", "Welcome", "مرحباً",
            "first_run_note", "Create the administrator account to start.", "أنشئ حساب المسؤول للبدء.",
            "name_needed", "Please enter a name.", "الرجاء إدخال اسم.",
            "passwords_differ", "The passwords do not match.", "كلمتا المرور غير متطابقتين.",
            "admin_password_needed", "A manager account needs a password.", "حساب المدير يحتاج إلى كلمة مرور.",
            "user_edit", "Account", "الحساب",
            "new_password", "New password (blank: keep)", "كلمة مرور جديدة (فارغة: بلا تغيير)",
            "keyboard", "Keyboard", "لوحة المفاتيح",
            "kb_space", "Space", "مسافة",
            "kb_shift", "Shift", "Shift",
            "kb_back", "⌫", "⌫",
            "cloud_unreachable", "The shop's cloud service could not be reached or refused the request.", "تعذر الوصول إلى الخدمة السحابية للمتجر أو رفضت الطلب.",
            "powered_by", "{0} {1}", "{0} {1}",
            "signed_in_as", "Signed in: {0} ({1})", "المستخدم: {0} ({1})",
            "check_updates", "Check for updates", "البحث عن تحديثات",
            "check_missed", "Check for missed data", "البحث عن بيانات مفقودة",
            "update_probe", "Version on the server: {0} (running {1})", "الإصدار على الخادم: {0} (الحالي {1})",
            "update_uptodate", "This till is up to date.", "هذا الجهاز محدّث.",
            "update_no_url", "A newer version exists but has no safe download.", "يوجد إصدار أحدث لكن بلا رابط تنزيل آمن.",
            "update_offer", "Version {0} is available (running {1}).\n\n{2}\n\nInstall now?", "الإصدار {0} متاح (الحالي {1}).\n\n{2}\n\nهل تريد التثبيت الآن؟",
            "update_available_nourl", "Version {0} is available (running {1}).\n\n{2}", "الإصدار {0} متاح (الحالي {1}).\n\n{2}",
            "update_install_now", "Install now", "ثبّت الآن",
            "update_later", "Later", "لاحقاً",
            "update_downloading", "Downloading version {0}…", "جارٍ تنزيل الإصدار {0}…",
            "update_verifying", "Checking the download…", "جارٍ فحص الملف…",
            "update_installing", "Starting the setup…", "جارٍ بدء التثبيت…",
            "update_failed", "The update failed: {0}", "فشل التحديث: {0}",
            "update_sha_bad", "The download is damaged (SHA-256 does not match) and was deleted.", "الملف المنزّل تالف (SHA-256 غير مطابق) وتم حذفه.",
            "update_not_started", "The setup could not be started. See the log.", "تعذر بدء التثبيت. راجع السجل.",
            "lr_title", "Check for missed data", "البحث عن بيانات مفقودة",
            "lr_not_secondary", "This is the main till: its data is the central backup.", "هذا هو الجهاز الرئيسي: بياناته هي النسخة المركزية.",
            "lr_managers_only", "Only a manager can send data back.", "لا يرسل البيانات إلا مدير.",
            "lr_failed", "The central backup could not be read: {0}", "تعذرت قراءة النسخة المركزية: {0}",
            "lr_unknown_date", "an unknown date", "تاريخ غير معروف",
            "lr_none", "Nothing is missing from the central backup of {0}.", "لا ينقص شيء من النسخة المركزية بتاريخ {0}.",
            "lr_head", "The central backup of {0} lacks {1} receipts of this till.", "النسخة المركزية بتاريخ {0} ينقصها {1} من إيصالات هذا الجهاز.",
            "lr_head_manual", "The backup copied by hand ({0}) lacks {1} receipts of this till.", "النسخة المنسوخة يدوياً ({0}) ينقصها {1} من إيصالات هذا الجهاز.",
            "lr_lines", "Also missing: {0} credit payments, {1} reward points, {2} customer records.", "ينقص أيضاً: {0} دفعات آجلة، {1} نقاط مكافأة، {2} سجلات عملاء.",
            "lr_exceptions", "{0} damaged records need checking.", "{0} سجلات تالفة تحتاج إلى فحص.",
            "lr_send", "Send", "إرسال",
            "lr_ack", "Noted", "تم الاطلاع",
            "lr_close", "Close", "إغلاق",
            "lr_col_no", "No.", "الرقم",
            "lr_col_time", "Time", "الوقت",
            "lr_col_total", "Total", "المجموع",
            "lr_col_what", "What", "النوع",
            "lr_col_result", "Result", "النتيجة",
            "lr_col_reason", "Details", "التفاصيل",
            "lr_kind_receipt", "Receipt", "إيصال",
            "lr_kind_credit", "Credit payment", "دفعة آجلة",
            "lr_kind_points", "Reward points", "نقاط مكافأة",
            "lr_kind_customer", "Customer", "عميل",
            "lr_kind_legacy", "Old receipt", "إيصال قديم",
            "lr_res_sent", "Sent", "أُرسل",
            "lr_res_there", "Already there", "موجود مسبقاً",
            "lr_res_refused", "Refused", "مرفوض",
            "lr_res_check", "To check", "للفحص",
            "lr_report_head", "Sent: {0}. Already there: {1}. Refused: {2}. File: {3}", "أُرسل: {0}. موجود مسبقاً: {1}. مرفوض: {2}. الملف: {3}",
            "lr_stopped", "Sending stopped after an error.", "توقف الإرسال بعد خطأ.",
            "lr_verified", "Checked again: nothing is missing.", "تم الفحص مجدداً: لا ينقص شيء.",
            "lr_verify_missing", "Checked again: {0} records are still missing.", "تم الفحص مجدداً: ما زال ينقص {0} سجلات.",
            "lr_no_link", "The main till's shared folder is not set (setting link_dir).", "لم يُحدَّد المجلد المشترك للجهاز الرئيسي (الإعداد link_dir).",
            "lr_lines_error", "The queued lines could not be read", "تعذرت قراءة السطور المنتظرة",
            "lr_clash", "The main till holds other data", "الجهاز الرئيسي يحمل بيانات أخرى",
            "lr_why_fields", "missing or malformed fields", "حقول ناقصة أو تالفة",
            "lr_why_no", "unreadable number", "رقم غير مقروء",
            "lr_why_time", "unreadable time", "وقت غير مقروء",
            "lr_why_amount", "unreadable amount", "مبلغ غير مقروء",
            "lr_why_kind", "unknown kind", "نوع غير معروف",
            "lr_why_legacy", "old line without a display number", "سطر قديم بلا رقم عرض",
        });

        /// <summary>
        /// Turns the flat list of key, English, Arabic into a lookup from each key to its two
        /// texts.
        /// </summary>
        static Dictionary<string, string[]> Load(string[] flat)
        {
            // The default string comparer is ordinal, so the lookup is exact and case-sensitive.
            var d = new Dictionary<string, string[]>();
            // The loop takes the list three items at a time and stops before an incomplete triple.
            // With 9 items, i runs 0, 3 and 6, giving three entries; with 10 items, the tenth is
            // left out. The indexer assigns rather than adds, so a key listed twice keeps its
            // later texts instead of throwing.
            for (int i = 0; i + 2 < flat.Length; i += 3) d[flat[i]] = new[] { flat[i + 1], flat[i + 2] };
            return d;
        }
    }
}
