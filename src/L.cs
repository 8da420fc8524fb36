/*
 * T evaluates IsRu on each call, so a change to Mode applies to the next lookup without any reset.
 */
using UnityEngine;

namespace Exuvia
{
    /// <summary>
    /// Tiny localization helper choosing between Russian and English text.
    /// Mode is "auto", "ru" or "en"; "auto" follows the system language.
    /// </summary>
    internal static class L
    {
        internal static string Mode = "auto";

        internal static bool IsRu
        {
            get
            {
                // Matching is exact and case-sensitive; "RU", null or any other value is treated
                // like "auto".
                if (Mode == "ru") return true;
                if (Mode == "en") return false;
                SystemLanguage lang = Application.systemLanguage;
                return lang == SystemLanguage.Russian
                    || lang == SystemLanguage.Ukrainian
                    || lang == SystemLanguage.Belarusian;
            }
        }

        internal static string T(string ru, string en)
        {
            return IsRu ? ru : en;
        }
    }
}
