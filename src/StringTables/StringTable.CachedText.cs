/*
 * Serves a contiguous run of indexed text entries, numbers 748 to 803, through one accessor each.
 * Every accessor reads its slot in the shared Cache array and calls DecodeString only when that
 * slot is null. The call passes the same index, a start offset and a length into the packed data.
 * The offsets chain: each entry starts exactly where the previous one ends, so the ranges never
 * overlap or leave gaps. Cache must be long enough for index 803 to be valid.
 */
namespace StringTables
{
    internal partial class StringTable
    {
        /// <summary>
        /// Entry 748 covers 39 units starting at 24025, so it ends at 24064, which is where entry
        /// 749 begins on the next line.
        /// </summary>
        public static string CachedText748() { return Cache[748] ?? DecodeString(748, 24025, 39); }
        /// <summary>
        /// The first argument must match the Cache index tested before ??, otherwise the method
        /// would check one slot and decode another. A null slot always falls through to
        /// DecodeString.
        /// </summary>
        public static string CachedText749() { return Cache[749] ?? DecodeString(749, 24064, 15); }
        public static string CachedText750() { return Cache[750] ?? DecodeString(750, 24079, 38); }
        public static string CachedText751() { return Cache[751] ?? DecodeString(751, 24117, 89); }
        public static string CachedText752() { return Cache[752] ?? DecodeString(752, 24206, 77); }
        public static string CachedText753() { return Cache[753] ?? DecodeString(753, 24283, 12); }
        /// <summary>
        /// Entries 754 and 755 are both 5 long, at 24295 and 24300. Equal lengths still get
        /// separate ranges because each offset adds the previous length.
        /// </summary>
        public static string CachedText754() { return Cache[754] ?? DecodeString(754, 24295, 5); }
        public static string CachedText755() { return Cache[755] ?? DecodeString(755, 24300, 5); }
        public static string CachedText756() { return Cache[756] ?? DecodeString(756, 24305, 3); }
        public static string CachedText757() { return Cache[757] ?? DecodeString(757, 24308, 33); }
        /// <summary>
        /// Even a 2-unit entry keeps the chain: 24341 plus 2 gives 24343, the start of entry 759.
        /// </summary>
        public static string CachedText758() { return Cache[758] ?? DecodeString(758, 24341, 2); }
        public static string CachedText759() { return Cache[759] ?? DecodeString(759, 24343, 7); }
        public static string CachedText760() { return Cache[760] ?? DecodeString(760, 24350, 20); }
        public static string CachedText761() { return Cache[761] ?? DecodeString(761, 24370, 29); }
        public static string CachedText762() { return Cache[762] ?? DecodeString(762, 24399, 7); }
        public static string CachedText763() { return Cache[763] ?? DecodeString(763, 24406, 18); }
        public static string CachedText764() { return Cache[764] ?? DecodeString(764, 24424, 44); }
        public static string CachedText765() { return Cache[765] ?? DecodeString(765, 24468, 31); }
        public static string CachedText766() { return Cache[766] ?? DecodeString(766, 24499, 34); }
        public static string CachedText767() { return Cache[767] ?? DecodeString(767, 24533, 43); }
        /// <summary>
        /// 24576 is just the chained sum 24533 + 43 from entry 767.
        /// </summary>
        public static string CachedText768() { return Cache[768] ?? DecodeString(768, 24576, 11); }
        public static string CachedText769() { return Cache[769] ?? DecodeString(769, 24587, 12); }
        public static string CachedText770() { return Cache[770] ?? DecodeString(770, 24599, 69); }
        public static string CachedText771() { return Cache[771] ?? DecodeString(771, 24668, 38); }
        /// <summary>
        /// This run's largest length, 130, moves the next start from 24706 to 24836, which is where
        /// entry 773 begins.
        /// </summary>
        public static string CachedText772() { return Cache[772] ?? DecodeString(772, 24706, 130); }
        public static string CachedText773() { return Cache[773] ?? DecodeString(773, 24836, 10); }
        public static string CachedText774() { return Cache[774] ?? DecodeString(774, 24846, 24); }
        public static string CachedText775() { return Cache[775] ?? DecodeString(775, 24870, 20); }
        public static string CachedText776() { return Cache[776] ?? DecodeString(776, 24890, 42); }
        public static string CachedText777() { return Cache[777] ?? DecodeString(777, 24932, 27); }
        public static string CachedText778() { return Cache[778] ?? DecodeString(778, 24959, 19); }
        public static string CachedText779() { return Cache[779] ?? DecodeString(779, 24978, 21); }
        public static string CachedText780() { return Cache[780] ?? DecodeString(780, 24999, 67); }
        public static string CachedText781() { return Cache[781] ?? DecodeString(781, 25066, 67); }
        public static string CachedText782() { return Cache[782] ?? DecodeString(782, 25133, 41); }
        public static string CachedText783() { return Cache[783] ?? DecodeString(783, 25174, 80); }
        public static string CachedText784() { return Cache[784] ?? DecodeString(784, 25254, 80); }
        public static string CachedText785() { return Cache[785] ?? DecodeString(785, 25334, 18); }
        public static string CachedText786() { return Cache[786] ?? DecodeString(786, 25352, 42); }
        public static string CachedText787() { return Cache[787] ?? DecodeString(787, 25394, 66); }
        public static string CachedText788() { return Cache[788] ?? DecodeString(788, 25460, 25); }
        public static string CachedText789() { return Cache[789] ?? DecodeString(789, 25485, 95); }
        public static string CachedText790() { return Cache[790] ?? DecodeString(790, 25580, 29); }
        public static string CachedText791() { return Cache[791] ?? DecodeString(791, 25609, 40); }
        public static string CachedText792() { return Cache[792] ?? DecodeString(792, 25649, 39); }
        public static string CachedText793() { return Cache[793] ?? DecodeString(793, 25688, 41); }
        public static string CachedText794() { return Cache[794] ?? DecodeString(794, 25729, 21); }
        public static string CachedText795() { return Cache[795] ?? DecodeString(795, 25750, 30); }
        public static string CachedText796() { return Cache[796] ?? DecodeString(796, 25780, 6); }
        public static string CachedText797() { return Cache[797] ?? DecodeString(797, 25786, 6); }
        public static string CachedText798() { return Cache[798] ?? DecodeString(798, 25792, 46); }
        public static string CachedText799() { return Cache[799] ?? DecodeString(799, 25838, 4); }
        public static string CachedText800() { return Cache[800] ?? DecodeString(800, 25842, 16); }
        public static string CachedText801() { return Cache[801] ?? DecodeString(801, 25858, 42); }
        public static string CachedText802() { return Cache[802] ?? DecodeString(802, 25900, 88); }
        /// <summary>
        /// As the last entry here, 803 reads 59 units from 25988. The whole run therefore covers
        /// offsets 24025 up to, but not including, 26047.
        /// </summary>
        public static string CachedText803() { return Cache[803] ?? DecodeString(803, 25988, 59); }
    }
}
