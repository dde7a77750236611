using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Спільні для обох кнопок тексти й ознаки результату збірки.
    /// </summary>
    internal static class Outcome
    {
        /// <summary>Текст результату перевірочного проєкту.</summary>
        public static string Smoke(SmokeReport smoke)
        {
            switch (smoke.Status)
            {
                case "ok":
                    // IsConnected null counts as not connected.
                    return smoke.IsConnected == true
                        ? "повітропровід підключено"
                        : "повітропровід НЕ підключився";
                case "skipped":
                    return "пропущено — " + smoke.Reason;
                default:
                    // Any status other than ok or skipped, an empty one included, reads as failed.
                    return "не вдався — " + smoke.Reason;
            }
        }

        /// <summary>
        /// true — є зауваження: перевірка не вдалась, повітропровід не підключився
        /// або є попередження Revit.
        /// </summary>
        public static bool HasRemark(ExecResult r)
        {
            // No report means no remark, even on a failed build; callers check Error first.
            if (r.Report == null) return false;
            // A skipped check alone is not a remark; any other status than ok reads as failed, as in Smoke.
            return (r.Report.Smoke.Status != "ok" && r.Report.Smoke.Status != "skipped")
                || (r.Report.Smoke.Status == "ok" && r.Report.Smoke.IsConnected != true)
                || r.Report.Warnings.Count > 0;
        }
    }
}
