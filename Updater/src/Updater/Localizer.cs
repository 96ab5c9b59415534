/*
 * Chooses a UI language and translates strings into it. The language comes from an override saved
 * in a small file in a given directory, or, when no override applies, from the current UI culture
 * mapped onto one of six supported codes. Translate looks each source text up in a fixed table
 * holding four translations per text, picks one by the language's position in SupportedLanguages,
 * and falls back to VariantConverter when the text is not in the table. Until LoadSavedLanguage or
 * SaveLanguage runs, overrideLanguage is null and the culture alone decides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Static and shared by the whole process, so one language choice applies to every caller.
    /// </summary>
    internal static class Localizer
    {
        /// <summary>
        /// Six codes in a fixed order that the other members rely on. The first means no override,
        /// the second gets source text back unchanged, and the last four line up with the four
        /// slots of each Translations row: index 2 reads slot 0 and index 5 reads slot 3.
        /// </summary>
        internal static readonly string[] SupportedLanguages = { StringTable.GetString993(), StringTable.GetString997(), StringTable.LazyString333(), StringTable.LazyString334(), StringTable.LazyString335(), StringTable.LazyString336() };
        /// <summary>
        /// Parallel to SupportedLanguages: GetDisplayName returns the entry at the same index, so
        /// both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] DisplayNames = { StringTable.GetString1005(), StringTable.GetString1006(), StringTable.GetString1007(), StringTable.GetString1008(), StringTable.GetString1009(), StringTable.GetString1010() };
        /// <summary>
        /// Keys are source texts compared ordinally, so case and spacing must match exactly. Each
        /// value holds four strings in SupportedLanguages order, starting at index 2. The
        /// initializer uses indexer assignment, so a repeated key overwrites the earlier row
        /// instead of throwing. Some rows repeat the key as their first slot, so that language
        /// shows the source text itself.
        /// </summary>
        private static readonly Dictionary<string, string[]> Translations = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [StringTable.GetString1011()] = new[] { StringTable.GetString1011(), StringTable.GetString1012(), StringTable.GetString1013(), StringTable.GetString1014() },
            [StringTable.LazyString21()] = new[] { StringTable.GetString1015(), StringTable.LazyString17(), StringTable.LazyString17(), StringTable.LazyString17() },
            [StringTable.LazyString23()] = new[] { StringTable.GetString1016(), StringTable.GetString1017(), StringTable.GetString1018(), StringTable.GetString1019() },
            [StringTable.LazyString48()] = new[] { StringTable.GetString1020(), StringTable.LazyString44(), StringTable.GetString1021(), StringTable.GetString1022() },
            [StringTable.LazyString47()] = new[] { StringTable.GetString1023(), StringTable.LazyString45(), StringTable.GetString1024(), StringTable.GetString1025() },
            [StringTable.LazyString46()] = new[] { StringTable.GetString1026(), StringTable.GetString1027(), StringTable.GetString1028(), StringTable.GetString1029() },
            [StringTable.LazyString35()] = new[] { StringTable.GetString1030(), StringTable.GetString1031(), StringTable.GetString1032(), StringTable.GetString1033() },
            [StringTable.LazyString50()] = new[] { StringTable.GetString1034(), StringTable.GetString1035(), StringTable.LoadText666(), StringTable.GetString1036() },
            [StringTable.LazyString24()] = new[] { StringTable.GetString1037(), StringTable.GetString1038(), StringTable.GetString1039(), StringTable.GetString1040() },
            [StringTable.LazyString61()] = new[] { StringTable.GetString1041(), StringTable.GetString1042(), StringTable.GetString1043(), StringTable.GetString1044() },
            [StringTable.LazyString62()] = new[] { StringTable.GetString1045(), StringTable.GetString1046(), StringTable.GetString1047(), StringTable.GetString1048() },
            [StringTable.LazyString63()] = new[] { StringTable.GetString1049(), StringTable.GetString1050(), StringTable.GetString1051(), StringTable.GetString1052() },
            [StringTable.LazyString74()] = new[] { StringTable.GetString1053(), StringTable.GetString1054(), StringTable.GetString1055(), StringTable.GetString1056() },
            [StringTable.LazyString75()] = new[] { StringTable.GetString1057(), StringTable.GetString1058(), StringTable.GetString1059(), StringTable.GetString1060() },
            [StringTable.LazyString64()] = new[] { StringTable.GetString1061(), StringTable.GetString1062(), StringTable.GetString1063(), StringTable.GetString1064() },
            [StringTable.GetString1065()] = new[] { StringTable.GetString1066(), StringTable.GetString1067(), StringTable.GetString1068(), StringTable.GetString1069() },
            [StringTable.GetString1070()] = new[] { StringTable.GetString1070(), StringTable.GetString1071(), StringTable.GetString1072(), StringTable.GetString1073() },
            [StringTable.LazyString65()] = new[] { StringTable.GetString1074(), StringTable.GetString1075(), StringTable.GetString1076(), StringTable.GetString1077() },
            [StringTable.LazyString66()] = new[] { StringTable.GetString1078(), StringTable.GetString1079(), StringTable.GetString1080(), StringTable.GetString1081() },
            [StringTable.LazyString67()] = new[] { StringTable.GetString1082(), StringTable.GetString1083(), StringTable.GetString1084(), StringTable.GetString1085() },
            [StringTable.LazyString68()] = new[] { StringTable.GetString1086(), StringTable.GetString1087(), StringTable.GetString1088(), StringTable.GetString1089() },
            [StringTable.LazyString82()] = new[] { StringTable.GetString1090(), StringTable.GetString1091(), StringTable.GetString1092(), StringTable.GetString1093() },
            [StringTable.LazyString83()] = new[] { StringTable.GetString1094(), StringTable.GetString1095(), StringTable.GetString1096(), StringTable.GetString1097() },
            [StringTable.LazyString87()] = new[] { StringTable.GetString1098(), StringTable.GetString1099(), StringTable.GetString1100(), StringTable.GetString1101() },
            [StringTable.LazyString84()] = new[] { StringTable.GetString1102(), StringTable.GetString1103(), StringTable.GetString1104(), StringTable.GetString1105() },
            [StringTable.LazyString85()] = new[] { StringTable.GetString1106(), StringTable.GetString1107(), StringTable.GetString1108(), StringTable.GetString1109() },
            [StringTable.LazyString79()] = new[] { StringTable.GetString1110(), StringTable.GetString1111(), StringTable.GetString1112(), StringTable.GetString1113() },
            [StringTable.GetString1005()] = new[] { StringTable.GetString1114(), StringTable.GetString1115(), StringTable.GetString1116(), StringTable.GetString1117() },
            [StringTable.GetString1118()] = new[] { StringTable.GetString1119(), StringTable.GetString1120(), StringTable.GetString1121(), StringTable.GetString1122() },
            [StringTable.GetString1123()] = new[] { StringTable.GetString1124(), StringTable.GetString1125(), StringTable.GetString1126(), StringTable.GetString1127() },
            [StringTable.GetString1128()] = new[] { StringTable.GetString1129(), StringTable.GetString1130(), StringTable.GetString1131(), StringTable.GetString1132() },
            [StringTable.LazyString89()] = new[] { StringTable.GetString1133(), StringTable.GetString1134(), StringTable.GetString1135(), StringTable.GetString1136() },
            [StringTable.LazyString91()] = new[] { StringTable.GetString1137(), StringTable.GetString1138(), StringTable.GetString1139(), StringTable.GetString1140() },
            [StringTable.LazyString330()] = new[] { StringTable.GetString1141(), StringTable.GetString1142(), StringTable.GetString1143(), StringTable.GetString1144() },
            [StringTable.LazyString331()] = new[] { StringTable.GetString1145(), StringTable.GetString1146(), StringTable.GetString1147(), StringTable.GetString1148() },
            [StringTable.LazyString332()] = new[] { StringTable.GetString1149(), StringTable.GetString1150(), StringTable.GetString1151(), StringTable.GetString1152() },
            [StringTable.LazyString16()] = new[] { StringTable.GetString1153(), StringTable.GetString1154(), StringTable.GetString1155(), StringTable.GetString1156() },
            [StringTable.LazyString30()] = new[] { StringTable.GetString1157(), StringTable.LoadText699(), StringTable.GetString1158(), StringTable.LoadText701() },
            [StringTable.LazyString31()] = new[] { StringTable.GetString1159(), StringTable.GetString1160(), StringTable.GetString1161(), StringTable.GetString1162() },
            [StringTable.LazyString34()] = new[] { StringTable.GetString1163(), StringTable.GetString1164(), StringTable.GetString1165(), StringTable.GetString1166() },
            [StringTable.LazyString33()] = new[] { StringTable.LazyString33(), StringTable.GetString1167(), StringTable.GetString1168(), StringTable.GetString1169() },
            [StringTable.LazyString32()] = new[] { StringTable.GetString1170(), StringTable.GetString1171(), StringTable.GetString1172(), StringTable.GetString1173() },
            [StringTable.LazyString36()] = new[] { StringTable.GetString1174(), StringTable.GetString1175(), StringTable.GetString1176(), StringTable.GetString1177() },
            [StringTable.LazyString37()] = new[] { StringTable.GetString1178(), StringTable.GetString1179(), StringTable.GetString1180(), StringTable.GetString1181() },
            [StringTable.LazyString39()] = new[] { StringTable.GetString1182(), StringTable.GetString1183(), StringTable.GetString1184(), StringTable.GetString1185() },
            [StringTable.LazyString38()] = new[] { StringTable.LazyString38(), StringTable.GetString1186(), StringTable.GetString1187(), StringTable.GetString1188() },
            [StringTable.LazyString51()] = new[] { StringTable.GetString1189(), StringTable.GetString1190(), StringTable.GetString1191(), StringTable.GetString1192() },
            [StringTable.LazyString54()] = new[] { StringTable.GetString1193(), StringTable.GetString1194(), StringTable.GetString1195(), StringTable.GetString1196() },
            [StringTable.LazyString53()] = new[] { StringTable.GetString1197(), StringTable.GetString1198(), StringTable.GetString1199(), StringTable.GetString1200() },
            [StringTable.LazyString52()] = new[] { StringTable.LazyString52(), StringTable.GetString1201(), StringTable.GetString1202(), StringTable.GetString1203() },
            [StringTable.LazyString55()] = new[] { StringTable.GetString1204(), StringTable.GetString1205(), StringTable.GetString1206(), StringTable.GetString1207() },
            [StringTable.LazyString59()] = new[] { StringTable.GetString1208(), StringTable.GetString1209(), StringTable.GetString1210(), StringTable.GetString1211() },
            [StringTable.LazyString58()] = new[] { StringTable.GetString1212(), StringTable.GetString1213(), StringTable.GetString1214(), StringTable.GetString1215() },
            [StringTable.LazyString69()] = new[] { StringTable.GetString1216(), StringTable.GetString1217(), StringTable.GetString1218(), StringTable.GetString1219() },
            [StringTable.LazyString70()] = new[] { StringTable.GetString1220(), StringTable.GetString1221(), StringTable.GetString1222(), StringTable.GetString1223() },
            [StringTable.LazyString73()] = new[] { StringTable.GetString1224(), StringTable.GetString1225(), StringTable.GetString1226(), StringTable.GetString1227() },
            [StringTable.LazyString86()] = new[] { StringTable.GetString1228(), StringTable.GetString1229(), StringTable.GetString1230(), StringTable.GetString1231() },
            [MainForm.PrivacyNotice] = new[] { StringTable.GetString1232(), StringTable.GetString1233(), StringTable.GetString1234(), StringTable.GetString1235() },
        };
        /// <summary>
        /// Null until LoadSavedLanguage or SaveLanguage runs. Holding the first SupportedLanguages
        /// entry also counts as no override.
        /// </summary>
        private static string overrideLanguage;

        internal static string GetOverrideLanguage()
        {
            return overrideLanguage;
        }
        private static void SetOverrideLanguage(string language)
        {
            overrideLanguage = language;
        }

        /// <summary>
        /// Both null and the first SupportedLanguages entry fall through to culture detection, and
        /// ResolveLanguage never returns that entry. The result is therefore never index 0, and
        /// once Translate has handled index 1, subtracting 2 from the index stays within the four
        /// slots.
        /// </summary>
        internal static string GetCurrentLanguage()
        {
            if (GetOverrideLanguage() != null && GetOverrideLanguage() != StringTable.GetString993())
            {
                return GetOverrideLanguage();
            }

            return ResolveLanguage(CultureInfo.CurrentUICulture.Name);
        }

        /// <summary>
        /// The language must be one of SupportedLanguages. Otherwise Array.IndexOf gives -1, and
        /// indexing DisplayNames with it throws IndexOutOfRangeException.
        /// </summary>
        internal static string GetDisplayName(string language)
        {
            return DisplayNames[Array.IndexOf(SupportedLanguages, language)];
        }

        /// <summary>
        /// Maps a culture name onto one of the last five SupportedLanguages entries. The name is
        /// lowercased and split on hyphens, so each subtag is compared on its own.
        /// </summary>
        internal static string ResolveLanguage(string cultureName)
        {
            // A null culture name is replaced before lowercasing, so Split always has a string to
            // work on. Split always yields at least one element, so parts[0] exists.
            string[] parts = (cultureName ?? StringTable.LazyString14()).ToLowerInvariant().Split('-');
            if (parts[0] == StringTable.GetString994())
            {
                // This check runs before the loop below. A name carrying either of these subtags
                // therefore resolves to the second entry even if it also carries one of the five
                // subtags tested next.
                if (Array.IndexOf(parts, StringTable.GetString995()) >= 0 || Array.IndexOf(parts, StringTable.GetString996()) >= 0)
                {
                    return StringTable.GetString997();
                }

                foreach (string part in parts)
                {
                    if (part == StringTable.GetString998() || part == StringTable.GetString999() || part == StringTable.GetString1000() || part == StringTable.GetString1001() || part == StringTable.GetString1002())
                    {
                        return StringTable.LazyString333();
                    }
                }

                // Same first subtag but none of the listed subtags: the second entry is the
                // default.
                return StringTable.GetString997();
            }

            // Outside that first-subtag group, only two codes pass through as themselves. Any
            // other first subtag maps to the fourth entry.
            return parts[0] == StringTable.LazyString335() || parts[0] == StringTable.LazyString336() ? parts[0] : StringTable.LazyString334();
        }

        /// <summary>
        /// Resets to the no-override value first. A missing, oversized, unreadable or unknown file
        /// therefore leaves the language following the current UI culture.
        /// </summary>
        internal static void LoadSavedLanguage(string directory)
        {
            SetOverrideLanguage(StringTable.GetString993());
            try
            {
                FileInfo file = new FileInfo(Path.Combine(directory, StringTable.GetString1003()));
                // The 32-byte cap keeps the read tiny; a longer file is ignored rather than read.
                if (!file.Exists || file.Length > 32)
                {
                    return;
                }

                // Trim drops surrounding whitespace such as a trailing newline. The membership
                // test that follows uses exact, case-sensitive matching.
                string saved = File.ReadAllText(file.FullName).Trim();
                if (Array.IndexOf(SupportedLanguages, saved) >= 0)
                {
                    SetOverrideLanguage(saved);
                }
            }
            catch (Exception ex)
            {
                // Failures that ExceptionPolicy.IsRecoverable accepts are swallowed, leaving the
                // reset value in place. Anything it rejects is rethrown with its stack intact.
                if (!ExceptionPolicy.IsRecoverable(ex))
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Writes the choice to the same file LoadSavedLanguage reads, then makes it the override.
        /// Saving the first entry is accepted and returns the app to culture detection.
        /// </summary>
        internal static void SaveLanguage(string directory, string language)
        {
            if (Array.IndexOf(SupportedLanguages, language) < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString1004());
            }

            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, StringTable.GetString1003());
            // The unique temporary name sits beside the target, so the later Replace or Move swaps
            // in a fully written file rather than writing the target in place.
            string tempPath = path + StringTable.LazyString329() + Guid.NewGuid().ToString(StringTable.LazyString196());
            try
            {
                File.WriteAllText(tempPath, language);
                if (File.Exists(path))
                {
                    // Replace needs an existing destination, hence the Exists branch. The null
                    // argument means no backup copy is kept.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }

                // Runs only after the file is in place, so a failed write leaves the in-memory
                // choice unchanged.
                SetOverrideLanguage(language);
            }
            finally
            {
                // The temp file still exists only if Replace or Move did not consume it, for
                // example after an exception. It is deleted here while the exception keeps
                // propagating.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Null or empty text comes back as is, and so does any text when the language is the
        /// second SupportedLanguages entry. Otherwise the table row is indexed by position minus 2:
        /// a language at index 4 reads translations[2].
        /// </summary>
        internal static string Translate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string language = GetCurrentLanguage();
            if (language == StringTable.GetString997())
            {
                return text;
            }

            if (!Translations.TryGetValue(text, out string[] translations))
            {
                // Texts not in the table are handed to VariantConverter for this language. A null
                // result falls back to the original text.
                return VariantConverter.ConvertVariant(text, language) ?? text;
            }

            return translations[Array.IndexOf(SupportedLanguages, language) - 2];
        }
        /// <summary>
        /// Only the format string is translated; the arguments are inserted as given. They are
        /// formatted with CurrentCulture, not the CurrentUICulture that GetCurrentLanguage uses to
        /// choose the language.
        /// </summary>
        internal static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, Translate(format), args);
        }
    }
}
