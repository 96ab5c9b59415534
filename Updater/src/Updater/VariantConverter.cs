/*
 * Converts a text into one of four variant forms using a fixed table of strings from StringTable.
 * ConvertVariant turns a selector string into an array index from 0 to 3. If the whole text is a
 * table key, it returns that key's stored form. Otherwise, if the text carries a marker or starts
 * with a known prefix, it replaces every key it finds with that key's form at the chosen index.
 * For indices 1 and 3 a further fixed set of four substitutions runs afterwards, and the result of
 * this substring path is trimmed at the end. The table is built once when the type initializes and
 * is only read after that, and any input the method does not handle gives null.
 */
using System;
using System.Collections.Generic;
using App.Text;

namespace Updater
{
    /// <summary>
    /// Holds no state apart from the Variants table, so ConvertVariant depends only on its two
    /// arguments and the strings StringTable returns. The first use of the class runs the whole
    /// static initializer, which calls StringTable for every key and array element. If any of those
    /// calls throws, the type fails to initialize and every later call to ConvertVariant throws
    /// TypeInitializationException.
    /// </summary>
    internal static class VariantConverter
    {
        /// <summary>
        /// Maps a source string to its four variant forms, where the array position is the index
        /// ConvertVariant derives from the selector. Every array must have at least four elements,
        /// or entry[index] and kv.Value[index] throw IndexOutOfRangeException. Each array shown has
        /// exactly four. Keys are compared ordinally, matching the case-sensitive == and Contains
        /// checks in ConvertVariant. The collection initializer calls Add once per entry, so two
        /// StringTable calls that returned the same key would make type initialization fail with
        /// ArgumentException. Some marker and prefix strings that ConvertVariant tests for are keys
        /// here as well.
        /// </summary>
        private static readonly Dictionary<string, string[]> Variants = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { StringTable.LazyString124(), new[] { StringTable.LazyString352(), StringTable.LazyString353(), StringTable.LazyString354(), StringTable.LoadText355() } },
            { StringTable.LazyString125(), new[] { StringTable.LoadText356(), StringTable.LoadText357(), StringTable.LoadText358(), StringTable.LoadText359() } },
            { StringTable.LazyString126(), new[] { StringTable.LoadText360(), StringTable.LoadText361(), StringTable.LoadText362(), StringTable.LoadText363() } },
            { StringTable.LazyString127(), new[] { StringTable.LoadText364(), StringTable.LoadText365(), StringTable.LoadText366(), StringTable.LoadText367() } },
            { StringTable.LazyString128(), new[] { StringTable.LoadText368(), StringTable.LoadText369(), StringTable.LoadText370(), StringTable.LoadText371() } },
            { StringTable.LazyString129(), new[] { StringTable.LoadText372(), StringTable.LoadText373(), StringTable.LoadText374(), StringTable.LoadText375() } },
            { StringTable.LazyString130(), new[] { StringTable.LoadText376(), StringTable.LoadText377(), StringTable.LoadText378(), StringTable.LoadText379() } },
            { StringTable.LazyString131(), new[] { StringTable.LoadText380(), StringTable.LoadText381(), StringTable.LoadText382(), StringTable.LoadText383() } },
            { StringTable.LazyString132(), new[] { StringTable.LoadText384(), StringTable.LoadText385(), StringTable.LoadText386(), StringTable.LoadText387() } },
            { StringTable.LazyString133(), new[] { StringTable.LoadText388(), StringTable.LoadText389(), StringTable.LoadText390(), StringTable.LoadText391() } },
            { StringTable.LazyString134(), new[] { StringTable.LoadText392(), StringTable.LoadText393(), StringTable.LoadText394(), StringTable.LoadText395() } },
            { StringTable.LazyString135(), new[] { StringTable.LoadText396(), StringTable.LoadText397(), StringTable.LoadText398(), StringTable.LoadText399() } },
            { StringTable.LazyString136(), new[] { StringTable.LoadText400(), StringTable.LoadText401(), StringTable.LoadText402(), StringTable.LoadText403() } },
            { StringTable.LazyString137(), new[] { StringTable.LoadText404(), StringTable.LoadText405(), StringTable.LoadText406(), StringTable.LoadText407() } },
            { StringTable.LazyString138(), new[] { StringTable.LoadText408(), StringTable.LoadText409(), StringTable.LoadText410(), StringTable.LoadText411() } },
            { StringTable.LazyString139(), new[] { StringTable.LoadText412(), StringTable.LoadText413(), StringTable.LoadText414(), StringTable.LoadText415() } },
            { StringTable.LazyString140(), new[] { StringTable.LoadText416(), StringTable.LoadText417(), StringTable.LoadText418(), StringTable.LoadText419() } },
            { StringTable.LazyString141(), new[] { StringTable.LoadText420(), StringTable.LoadText421(), StringTable.LoadText422(), StringTable.LoadText423() } },
            { StringTable.LazyString142(), new[] { StringTable.LoadText424(), StringTable.LoadText425(), StringTable.LoadText426(), StringTable.LoadText427() } },
            { StringTable.LazyString143(), new[] { StringTable.LoadText428(), StringTable.LoadText429(), StringTable.LoadText430(), StringTable.LoadText431() } },
            { StringTable.LazyString144(), new[] { StringTable.LoadText432(), StringTable.LoadText433(), StringTable.LoadText434(), StringTable.LoadText435() } },
            { StringTable.LazyString145(), new[] { StringTable.LoadText436(), StringTable.LoadText437(), StringTable.LoadText438(), StringTable.LoadText439() } },
            { StringTable.LazyString146(), new[] { StringTable.LoadText440(), StringTable.LoadText441(), StringTable.LoadText442(), StringTable.LoadText443() } },
            { StringTable.LazyString147(), new[] { StringTable.LoadText444(), StringTable.LoadText445(), StringTable.LoadText446(), StringTable.LoadText447() } },
            { StringTable.LazyString148(), new[] { StringTable.LoadText448(), StringTable.LoadText449(), StringTable.LoadText450(), StringTable.LoadText451() } },
            { StringTable.LazyString149(), new[] { StringTable.LoadText452(), StringTable.LoadText453(), StringTable.LoadText454(), StringTable.LoadText455() } },
            { StringTable.LazyString150(), new[] { StringTable.LoadText456(), StringTable.LoadText457(), StringTable.LoadText458(), StringTable.LoadText459() } },
            { StringTable.LazyString151(), new[] { StringTable.LoadText460(), StringTable.LoadText461(), StringTable.LoadText462(), StringTable.LoadText463() } },
            { StringTable.LazyString152(), new[] { StringTable.LoadText464(), StringTable.LoadText465(), StringTable.LoadText466(), StringTable.LoadText467() } },
            { StringTable.LoadText468(), new[] { StringTable.LoadText469(), StringTable.LoadText470(), StringTable.LoadText471(), StringTable.LoadText472() } },
            { StringTable.LoadText473(), new[] { StringTable.LoadText474(), StringTable.LoadText475(), StringTable.LoadText476(), StringTable.LoadText477() } },
            { StringTable.LoadText478(), new[] { StringTable.LoadText479(), StringTable.LoadText480(), StringTable.LoadText481(), StringTable.LoadText482() } },
            { StringTable.LoadText483(), new[] { StringTable.LoadText484(), StringTable.LoadText485(), StringTable.LoadText486(), StringTable.LoadText487() } },
            { StringTable.LoadText488(), new[] { StringTable.LoadText489(), StringTable.LoadText490(), StringTable.LoadText491(), StringTable.LoadText492() } },
            { StringTable.LoadText493(), new[] { StringTable.LoadText494(), StringTable.LoadText495(), StringTable.LoadText496(), StringTable.LoadText497() } },
            { StringTable.LoadText498(), new[] { StringTable.LoadText499(), StringTable.LoadText500(), StringTable.LoadText501(), StringTable.LoadText502() } },
            { StringTable.LoadText503(), new[] { StringTable.LoadText504(), StringTable.LoadText505(), StringTable.LoadText506(), StringTable.LoadText507() } },
            { StringTable.LoadText508(), new[] { StringTable.LoadText509(), StringTable.LoadText510(), StringTable.LoadText511(), StringTable.LoadText512() } },
            { StringTable.LoadText513(), new[] { StringTable.LoadText514(), StringTable.LoadText515(), StringTable.LoadText516(), StringTable.LoadText517() } },
            { StringTable.LoadText518(), new[] { StringTable.LoadText519(), StringTable.LoadText520(), StringTable.LoadText521(), StringTable.LoadText522() } },
            { StringTable.LoadText523(), new[] { StringTable.LoadText524(), StringTable.LoadText525(), StringTable.LoadText526(), StringTable.LoadText527() } },
            { StringTable.LoadText528(), new[] { StringTable.LoadText529(), StringTable.LoadText530(), StringTable.LoadText531(), StringTable.LoadText532() } },
            { StringTable.LoadText533(), new[] { StringTable.LoadText534(), StringTable.LoadText535(), StringTable.LoadText536(), StringTable.LoadText537() } },
            { StringTable.LoadText538(), new[] { StringTable.LoadText539(), StringTable.LoadText540(), StringTable.LoadText541(), StringTable.LoadText542() } },
            { StringTable.LoadText543(), new[] { StringTable.LoadText544(), StringTable.LoadText545(), StringTable.LoadText546(), StringTable.LoadText547() } },
            { StringTable.LoadText548(), new[] { StringTable.LoadText549(), StringTable.LoadText550(), StringTable.LoadText551(), StringTable.LoadText552() } },
            { StringTable.LoadText553(), new[] { StringTable.LoadText554(), StringTable.LoadText555(), StringTable.LoadText556(), StringTable.LoadText557() } },
            { StringTable.LoadText558(), new[] { StringTable.LoadText559(), StringTable.LoadText560(), StringTable.LoadText561(), StringTable.LoadText562() } },
            { StringTable.LoadText563(), new[] { StringTable.LoadText564(), StringTable.LoadText565(), StringTable.LoadText566(), StringTable.LoadText567() } },
            { StringTable.LoadText568(), new[] { StringTable.LoadText569(), StringTable.LoadText570(), StringTable.LoadText571(), StringTable.LoadText572() } },
            { StringTable.LoadText573(), new[] { StringTable.LoadText574(), StringTable.LoadText575(), StringTable.LoadText576(), StringTable.LoadText577() } },
            { StringTable.LoadText578(), new[] { StringTable.LoadText579(), StringTable.LoadText580(), StringTable.LoadText581(), StringTable.LoadText582() } },
            { StringTable.LoadText583(), new[] { StringTable.LoadText584(), StringTable.LoadText585(), StringTable.LoadText586(), StringTable.LoadText587() } },
            { StringTable.LoadText588(), new[] { StringTable.LoadText589(), StringTable.LoadText590(), StringTable.LoadText591(), StringTable.LoadText592() } },
            { StringTable.LoadText593(), new[] { StringTable.LoadText594(), StringTable.LoadText595(), StringTable.LoadText596(), StringTable.LoadText597() } },
            { StringTable.LoadText598(), new[] { StringTable.LoadText599(), StringTable.LoadText600(), StringTable.LoadText601(), StringTable.LoadText602() } },
            { StringTable.LoadText603(), new[] { StringTable.LoadText604(), StringTable.LoadText605(), StringTable.LoadText606(), StringTable.LoadText607() } },
            { StringTable.LoadText608(), new[] { StringTable.LoadText609(), StringTable.LoadText610(), StringTable.LoadText611(), StringTable.LoadText612() } },
            { StringTable.LoadText613(), new[] { StringTable.LoadText614(), StringTable.LoadText615(), StringTable.LoadText616(), StringTable.LoadText617() } },
            { StringTable.LoadText618(), new[] { StringTable.LoadText619(), StringTable.LoadText620(), StringTable.LoadText621(), StringTable.LoadText622() } },
            { StringTable.LoadText623(), new[] { StringTable.LoadText624(), StringTable.LoadText625(), StringTable.LoadText626(), StringTable.LoadText627() } },
            { StringTable.LoadText628(), new[] { StringTable.LoadText629(), StringTable.LoadText630(), StringTable.LoadText631(), StringTable.LoadText632() } },
            { StringTable.LoadText633(), new[] { StringTable.LoadText634(), StringTable.LoadText635(), StringTable.LoadText636(), StringTable.LoadText637() } },
            { StringTable.LoadText638(), new[] { StringTable.LoadText639(), StringTable.LoadText640(), StringTable.LoadText641(), StringTable.LoadText642() } },
            { StringTable.LoadText643(), new[] { StringTable.LoadText644(), StringTable.LoadText645(), StringTable.LoadText646(), StringTable.LoadText647() } },
            { StringTable.LoadText648(), new[] { StringTable.LoadText649(), StringTable.LoadText650(), StringTable.LoadText651(), StringTable.LoadText652() } },
            { StringTable.LoadText653(), new[] { StringTable.LoadText654(), StringTable.LoadText655(), StringTable.LoadText656(), StringTable.LoadText657() } },
            { StringTable.LoadText658(), new[] { StringTable.LoadText659(), StringTable.LoadText660(), StringTable.LoadText661(), StringTable.LoadText662() } },
            { StringTable.LoadText663(), new[] { StringTable.LoadText664(), StringTable.LoadText665(), StringTable.LoadText666(), StringTable.LoadText667() } },
            { StringTable.LoadText668(), new[] { StringTable.LoadText669(), StringTable.LoadText670(), StringTable.LoadText671(), StringTable.LoadText672() } },
            { StringTable.LoadText673(), new[] { StringTable.LoadText674(), StringTable.LoadText675(), StringTable.LoadText676(), StringTable.LoadText677() } },
            { StringTable.LoadText678(), new[] { StringTable.LoadText679(), StringTable.LoadText680(), StringTable.LoadText681(), StringTable.LoadText682() } },
            { StringTable.LoadText683(), new[] { StringTable.LoadText684(), StringTable.LoadText685(), StringTable.LoadText686(), StringTable.LoadText687() } },
            { StringTable.LoadText688(), new[] { StringTable.LoadText689(), StringTable.LoadText690(), StringTable.LoadText691(), StringTable.LoadText692() } },
            { StringTable.LoadText693(), new[] { StringTable.LoadText694(), StringTable.LoadText695(), StringTable.LoadText696(), StringTable.LoadText697() } },
            { StringTable.LazyString30(), new[] { StringTable.LoadText698(), StringTable.LoadText699(), StringTable.LoadText700(), StringTable.LoadText701() } },
            { StringTable.LoadText702(), new[] { StringTable.LoadText703(), StringTable.LoadText704(), StringTable.LoadText705(), StringTable.LoadText706() } },
            { StringTable.LoadText707(), new[] { StringTable.LoadText708(), StringTable.GetString709(), StringTable.GetString710(), StringTable.GetString711() } },
            { StringTable.GetString712(), new[] { StringTable.GetString713(), StringTable.GetString714(), StringTable.GetString715(), StringTable.GetString716() } },
            { StringTable.LazyString167(), new[] { StringTable.GetString717(), StringTable.GetString718(), StringTable.GetString719(), StringTable.GetString720() } },
            { StringTable.GetString721(), new[] { StringTable.GetString722(), StringTable.GetString723(), StringTable.GetString724(), StringTable.GetString725() } },
            { StringTable.GetString726(), new[] { StringTable.GetString727(), StringTable.GetString728(), StringTable.GetString729(), StringTable.GetString730() } },
            { StringTable.LazyString169(), new[] { StringTable.GetString731(), StringTable.GetString732(), StringTable.GetString733(), StringTable.GetString734() } },
            { StringTable.LazyString174(), new[] { StringTable.GetString735(), StringTable.GetString736(), StringTable.GetString737(), StringTable.GetString738() } },
            { StringTable.LazyString175(), new[] { StringTable.GetString739(), StringTable.GetString740(), StringTable.GetString741(), StringTable.GetString742() } },
            { StringTable.LazyString177(), new[] { StringTable.GetString743(), StringTable.GetString744(), StringTable.GetString745(), StringTable.GetString746() } },
            { StringTable.GetString747(), new[] { StringTable.GetString748(), StringTable.GetString749(), StringTable.GetString750(), StringTable.GetString751() } },
            { StringTable.GetString752(), new[] { StringTable.GetString753(), StringTable.GetString754(), StringTable.GetString755(), StringTable.GetString756() } },
            { StringTable.GetString757(), new[] { StringTable.GetString758(), StringTable.GetString759(), StringTable.GetString760(), StringTable.GetString761() } },
            { StringTable.GetString762(), new[] { StringTable.GetString763(), StringTable.GetString764(), StringTable.GetString765(), StringTable.GetString766() } },
            { StringTable.GetString767(), new[] { StringTable.GetString768(), StringTable.GetString769(), StringTable.GetString770(), StringTable.GetString771() } },
            { StringTable.GetString772(), new[] { StringTable.GetString773(), StringTable.GetString774(), StringTable.GetString775(), StringTable.GetString776() } },
            { StringTable.GetString777(), new[] { StringTable.GetString778(), StringTable.GetString779(), StringTable.GetString780(), StringTable.GetString781() } },
            { StringTable.GetString782(), new[] { StringTable.GetString783(), StringTable.GetString784(), StringTable.GetString785(), StringTable.GetString786() } },
            { StringTable.GetString787(), new[] { StringTable.GetString788(), StringTable.GetString789(), StringTable.GetString790(), StringTable.GetString791() } },
            { StringTable.GetString792(), new[] { StringTable.GetString793(), StringTable.GetString794(), StringTable.GetString795(), StringTable.GetString796() } },
            { StringTable.GetString797(), new[] { StringTable.GetString798(), StringTable.GetString799(), StringTable.GetString800(), StringTable.GetString801() } },
            { StringTable.GetString802(), new[] { StringTable.GetString803(), StringTable.GetString804(), StringTable.GetString805(), StringTable.GetString806() } },
            { StringTable.GetString807(), new[] { StringTable.GetString808(), StringTable.GetString809(), StringTable.GetString810(), StringTable.GetString811() } },
            { StringTable.GetString812(), new[] { StringTable.GetString813(), StringTable.GetString814(), StringTable.GetString815(), StringTable.GetString816() } },
            { StringTable.GetString817(), new[] { StringTable.GetString818(), StringTable.GetString819(), StringTable.GetString820(), StringTable.GetString821() } },
            { StringTable.GetString822(), new[] { StringTable.GetString823(), StringTable.GetString824(), StringTable.GetString825(), StringTable.GetString826() } },
            { StringTable.GetString827(), new[] { StringTable.GetString828(), StringTable.GetString829(), StringTable.GetString830(), StringTable.GetString831() } },
            { StringTable.GetString832(), new[] { StringTable.GetString832(), StringTable.GetString833(), StringTable.GetString834(), StringTable.GetString835() } },
            { StringTable.GetString836(), new[] { StringTable.GetString837(), StringTable.GetString838(), StringTable.GetString839(), StringTable.GetString840() } },
            { StringTable.GetString841(), new[] { StringTable.GetString842(), StringTable.GetString843(), StringTable.GetString844(), StringTable.GetString845() } },
            { StringTable.GetString846(), new[] { StringTable.GetString847(), StringTable.GetString848(), StringTable.GetString849(), StringTable.GetString850() } },
            { StringTable.GetString851(), new[] { StringTable.GetString852(), StringTable.GetString853(), StringTable.GetString854(), StringTable.GetString855() } },
            { StringTable.GetString856(), new[] { StringTable.GetString857(), StringTable.GetString858(), StringTable.GetString859(), StringTable.GetString860() } },
            { StringTable.GetString861(), new[] { StringTable.GetString862(), StringTable.GetString863(), StringTable.GetString864(), StringTable.GetString865() } },
            { StringTable.GetString866(), new[] { StringTable.GetString867(), StringTable.GetString868(), StringTable.GetString869(), StringTable.GetString870() } },
            { StringTable.GetString871(), new[] { StringTable.GetString872(), StringTable.GetString873(), StringTable.GetString874(), StringTable.GetString875() } },
            { StringTable.GetString876(), new[] { StringTable.GetString877(), StringTable.GetString878(), StringTable.GetString879(), StringTable.GetString880() } },
            { StringTable.GetString881(), new[] { StringTable.GetString882(), StringTable.GetString883(), StringTable.GetString884(), StringTable.GetString885() } },
            { StringTable.GetString886(), new[] { StringTable.GetString887(), StringTable.GetString888(), StringTable.GetString889(), StringTable.GetString890() } },
            { StringTable.GetString891(), new[] { StringTable.GetString892(), StringTable.GetString893(), StringTable.GetString894(), StringTable.GetString895() } },
            { StringTable.GetString896(), new[] { StringTable.GetString897(), StringTable.GetString898(), StringTable.GetString899(), StringTable.GetString900() } },
            { StringTable.GetString901(), new[] { StringTable.GetString902(), StringTable.GetString903(), StringTable.GetString904(), StringTable.GetString905() } },
            { StringTable.GetString906(), new[] { StringTable.GetString907(), StringTable.GetString908(), StringTable.GetString909(), StringTable.GetString910() } },
            { StringTable.GetString911(), new[] { StringTable.GetString912(), StringTable.GetString913(), StringTable.GetString914(), StringTable.GetString915() } },
            { StringTable.GetString916(), new[] { StringTable.GetString917(), StringTable.GetString918(), StringTable.GetString919(), StringTable.GetString920() } },
            { StringTable.GetString921(), new[] { StringTable.GetString921(), StringTable.GetString922(), StringTable.GetString923(), StringTable.GetString924() } },
            { StringTable.GetString925(), new[] { StringTable.GetString926(), StringTable.GetString927(), StringTable.GetString928(), StringTable.GetString929() } },
            { StringTable.GetString930(), new[] { StringTable.GetString931(), StringTable.GetString932(), StringTable.GetString933(), StringTable.GetString934() } },
            { StringTable.GetString935(), new[] { StringTable.GetString936(), StringTable.GetString937(), StringTable.GetString938(), StringTable.GetString939() } },
            { StringTable.GetString940(), new[] { StringTable.GetString941(), StringTable.GetString942(), StringTable.GetString943(), StringTable.GetString944() } },
            { StringTable.GetString945(), new[] { StringTable.GetString946(), StringTable.GetString947(), StringTable.GetString948(), StringTable.GetString949() } },
            { StringTable.LazyString338(), new[] { StringTable.GetString950(), StringTable.GetString951(), StringTable.GetString952(), StringTable.GetString953() } },
            { StringTable.LazyString119(), new[] { StringTable.GetString954(), StringTable.GetString955(), StringTable.GetString956(), StringTable.GetString957() } },
            { StringTable.LazyString118(), new[] { StringTable.GetString958(), StringTable.GetString959(), StringTable.GetString960(), StringTable.GetString961() } },
            { StringTable.LazyString337(), new[] { StringTable.GetString962(), StringTable.GetString963(), StringTable.GetString964(), StringTable.GetString965() } },
            { StringTable.GetString966(), new[] { StringTable.GetString966(), StringTable.GetString967(), StringTable.GetString966(), StringTable.GetString968() } },
            { StringTable.LazyString340(), new[] { StringTable.GetString969(), StringTable.GetString970(), StringTable.GetString971(), StringTable.GetString972() } },
            { StringTable.LazyString342(), new[] { StringTable.GetString973(), StringTable.GetString974(), StringTable.GetString975(), StringTable.GetString976() } },
            { StringTable.LazyString343(), new[] { StringTable.GetString977(), StringTable.GetString978(), StringTable.GetString979(), StringTable.GetString980() } },
            { StringTable.LazyString339(), new[] { StringTable.GetString981(), StringTable.GetString982(), StringTable.GetString983(), StringTable.GetString984() } },
            { StringTable.LazyString341(), new[] { StringTable.GetString985(), StringTable.GetString986(), StringTable.GetString987(), StringTable.GetString988() } },
            { StringTable.LazyString117(), new[] { StringTable.GetString989(), StringTable.GetString990(), StringTable.GetString991(), StringTable.GetString992() } },
        };

        /// <summary>
        /// Returns the variant form of text, or null in four cases: text is null or empty, the
        /// selector is null or not one of the four known values, or text is neither a whole key nor
        /// marked. Callers must therefore treat null as "not converted" rather than as a result. A
        /// non-null return is either a stored table value returned as is, or a rewritten copy of
        /// text with trailing white space removed.
        /// </summary>
        internal static string ConvertVariant(string text, string variant)
        {
            // Guards the Contains and StartsWith calls below, which would throw
            // NullReferenceException on a null text. An empty text is rejected as well, so it
            // never reaches the table lookup.
            if (string.IsNullOrEmpty(text)) return null;
            // The selector must exactly equal one of four strings, and a null selector gives null
            // here, before any comparison is made.
            if (variant == null) return null;
            // The chosen index selects the same position in every Variants array. It is always
            // assigned before use, because the only branch that matches no selector returns.
            int index;
            // Selectors are compared with string ==, which is ordinal and case-sensitive, and the
            // first match wins. For example, a selector equal to LazyString335 gives index 2, so
            // every substitution below takes element [2] of its array. A selector that differs
            // only in letter case, or has extra spaces, matches none of the four and returns null.
            if (variant == StringTable.LazyString333()) index = 0;
            else if (variant == StringTable.LazyString334()) index = 1;
            else if (variant == StringTable.LazyString335()) index = 2;
            else if (variant == StringTable.LazyString336()) index = 3;
            else return null;
            // When the whole text is a key, its stored form is returned at once. That form skips
            // the substring loop, the extra replacements for indices 1 and 3, and the final
            // TrimEnd. So a key on its own and the same key followed by a space take different
            // paths. The first ends here. The second must pass the marker check below, and only
            // then is the key replaced and the trailing space trimmed.
            if (Variants.TryGetValue(text, out var entry)) return entry[index];
            // The marker check covers the substring path. hasMarker and hasSecondaryMarker are
            // joined with the prefix checks in one OR, so which flag is true makes no difference
            // to the result. The marker strings are also keys in Variants, so a text that passes
            // because it contains one will also have that marker replaced by its variant form in
            // the loop below.
            bool hasMarker = text.Contains(StringTable.LazyString337()) || text.Contains(StringTable.LazyString338());
            bool hasSecondaryMarker = text.Contains(StringTable.LazyString339());
            // A text with none of the three markers and none of the four prefixes returns null, so
            // a text that merely contains some table key is not converted. StartsWith is told to
            // use Ordinal explicitly. Contains(string) already compares ordinally, so every check
            // in this method is case-sensitive. The prefixes are keys too, so a text that starts
            // with one also contains it, and the loop replaces it.
            if (!hasMarker && !hasSecondaryMarker &&
                !text.StartsWith(StringTable.LazyString340(), StringComparison.Ordinal) &&
                !text.StartsWith(StringTable.LazyString341(), StringComparison.Ordinal) &&
                !text.StartsWith(StringTable.LazyString342(), StringComparison.Ordinal) &&
                !text.StartsWith(StringTable.LazyString343(), StringComparison.Ordinal))
                return null;
            // result collects the replacements while text stays unchanged, because the loop below
            // tests each key against the original input rather than against the partly rewritten
            // string.
            string result = text;
            // The loop follows the dictionary's enumeration order, and that order decides the
            // outcome when keys overlap. If one key is a substring of another, whichever is
            // visited first rewrites the shared characters, and the other may then no longer occur
            // in result. Reordering or adding entries can therefore change the output for texts
            // that hold overlapping keys.
            foreach (var kv in Variants)
            {
                // The presence test uses text, but Replace runs on result, which has three
                // effects. A key absent from text is skipped even if an earlier replacement put it
                // into result. A key present in text is replaced at every occurrence in result,
                // including copies an earlier replacement produced. If an earlier replacement
                // consumed the key, Replace finds nothing. For example, text A+B with keys A and B
                // and index 2 becomes Variants[A][2]+Variants[B][2], as long as neither
                // replacement touches the other's characters.
                if (text.Contains(kv.Key)) result = result.Replace(kv.Key, kv.Value[index]);
            }
            // Only indices 1 and 3 get this second pass of four fixed substitutions, and indices 0
            // and 2 skip it. It runs after all table replacements, so it also rewrites text those
            // replacements produced. It never runs on the exact-key path, so a stored form
            // returned there is not changed by these rules.
            if (index == 1 || index == 3)
            {
                // The four Replace calls are chained, each working on the output of the previous
                // one. So a later pattern can match characters that an earlier replacement
                // introduced, and swapping two calls can change the result. Each call is ordinal
                // and replaces every occurrence, not just the first.
                result = result
                    .Replace(StringTable.LazyString344(), StringTable.LazyString345())
                    .Replace(StringTable.LazyString346(), StringTable.LazyString347())
                    .Replace(StringTable.LazyString348(), StringTable.LazyString349())
                    .Replace(StringTable.LazyString350(), StringTable.LazyString351());
            }
            // TrimEnd with no arguments removes trailing white space only, and leading white space
            // stays. The result can equal the input apart from this trimming. That happens when
            // every matched key maps to itself at this index: for example, GetString832's entry at
            // index 0, or GetString966's at indices 0 and 2. In that case the marker check passed
            // but nothing visible changed.
            return result.TrimEnd();
        }
    }
}
