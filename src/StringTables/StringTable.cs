/*
 * Serves a fixed table of 374 strings, numbered 0 to 373, whose UTF-8 bytes sit end to end in one
 * shared byte array and are turned into strings only when first asked for. Each numbered accessor
 * checks its own slot in a shared string cache. While that slot is null, the accessor passes its
 * index, byte offset and byte length to the single private decoder, which decodes that span,
 * stores the string in the slot and returns it. Both static arrays must be assigned before the
 * first accessor runs: the cache with at least 374 slots and the byte array with at least 14807
 * bytes. After the first call, an accessor returns the cached string without reading the bytes
 * again.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace StringTables
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every entry end to end, with no separators, terminators or
        /// length prefixes. Entries are found only through the offset and length constants written
        /// into the accessors below. Each span begins exactly where the previous one ends, so
        /// inserting, removing or resizing one entry's bytes shifts the offset of every later
        /// accessor. The layout attribute on the class governs instance layout and marshaling, so
        /// it does not affect this static field.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// One slot per accessor, indexed by the number in the accessor's name; a null slot means
        /// that entry has not been decoded yet. The array needs at least 374 elements, because the
        /// highest index read is 373. A shorter array makes the higher accessors throw
        /// IndexOutOfRangeException at their null check. Assigning a new array or setting a slot
        /// back to null makes the next call decode again from EncodedData.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Turns length bytes of EncodedData, starting at offset, into a string, then stores it in
        /// Cache[index] and returns it. Length counts bytes, not characters, so text with
        /// multi-byte characters yields fewer characters than its byte count. The decode runs
        /// before the store. If GetString throws, for example ArgumentOutOfRangeException when
        /// offset plus length passes the end of the array, the slot stays null and the next call
        /// tries again. Two threads arriving together may both decode and both store text from the
        /// same span.
        /// </summary>
        private static string DecodeString(int index, int offset, int length) { string text = Encoding.UTF8.GetString(EncodedData, offset, length); Cache[index] = text; return text; }

        /// <summary>
        /// The null-coalescing operator calls DecodeString only while Cache[0] is still null; every
        /// later call returns the stored instance. This entry takes the first 17 bytes, offsets 0
        /// through 16.
        /// </summary>
        public static string Text0() { return Cache[0] ?? DecodeString(0, 0, 17); }
        /// <summary>
        /// The offset is 17 because the previous entry ends there: 0 + 17 = 17. This span covers
        /// bytes 17 through 54, and 17 + 38 = 55 is where the next accessor starts. Every later
        /// offset in the table is the previous offset plus the previous length.
        /// </summary>
        public static string Text1() { return Cache[1] ?? DecodeString(1, 17, 38); }
        /// <summary>
        /// Each accessor repeats this shape with one index used twice, once in the null check and
        /// once as DecodeString's first argument. If the two differ, the slot that is checked never
        /// fills, so the span is decoded again on every call. The other slot is overwritten with
        /// this entry's text, and its own accessor would then return the wrong string.
        /// </summary>
        public static string Text2() { return Cache[2] ?? DecodeString(2, 55, 39); }
        public static string Text3() { return Cache[3] ?? DecodeString(3, 94, 23); }
        public static string Text4() { return Cache[4] ?? DecodeString(4, 117, 80); }
        public static string Text5() { return Cache[5] ?? DecodeString(5, 197, 92); }
        public static string Text6() { return Cache[6] ?? DecodeString(6, 289, 33); }
        public static string Text7() { return Cache[7] ?? DecodeString(7, 322, 48); }
        public static string Text8() { return Cache[8] ?? DecodeString(8, 370, 61); }
        public static string Text9() { return Cache[9] ?? DecodeString(9, 431, 37); }
        public static string Text10() { return Cache[10] ?? DecodeString(10, 468, 69); }
        public static string Text11() { return Cache[11] ?? DecodeString(11, 537, 88); }
        /// <summary>
        /// A 117-byte span from 625 through 741; 625 + 117 = 742 is where the next entry begins.
        /// </summary>
        public static string Text12() { return Cache[12] ?? DecodeString(12, 625, 117); }
        public static string Text13() { return Cache[13] ?? DecodeString(13, 742, 62); }
        public static string Text14() { return Cache[14] ?? DecodeString(14, 804, 52); }
        public static string Text15() { return Cache[15] ?? DecodeString(15, 856, 79); }
        public static string Text16() { return Cache[16] ?? DecodeString(16, 935, 64); }
        public static string Text17() { return Cache[17] ?? DecodeString(17, 999, 94); }
        public static string Text18() { return Cache[18] ?? DecodeString(18, 1093, 75); }
        public static string Text19() { return Cache[19] ?? DecodeString(19, 1168, 79); }
        public static string Text20() { return Cache[20] ?? DecodeString(20, 1247, 117); }
        public static string Text21() { return Cache[21] ?? DecodeString(21, 1364, 69); }
        public static string Text22() { return Cache[22] ?? DecodeString(22, 1433, 71); }
        public static string Text23() { return Cache[23] ?? DecodeString(23, 1504, 67); }
        public static string Text24() { return Cache[24] ?? DecodeString(24, 1571, 28); }
        public static string Text25() { return Cache[25] ?? DecodeString(25, 1599, 57); }
        public static string Text26() { return Cache[26] ?? DecodeString(26, 1656, 68); }
        public static string Text27() { return Cache[27] ?? DecodeString(27, 1724, 71); }
        public static string Text28() { return Cache[28] ?? DecodeString(28, 1795, 78); }
        public static string Text29() { return Cache[29] ?? DecodeString(29, 1873, 43); }
        public static string Text30() { return Cache[30] ?? DecodeString(30, 1916, 33); }
        public static string Text31() { return Cache[31] ?? DecodeString(31, 1949, 96); }
        public static string Text32() { return Cache[32] ?? DecodeString(32, 2045, 39); }
        public static string Text33() { return Cache[33] ?? DecodeString(33, 2084, 127); }
        public static string Text34() { return Cache[34] ?? DecodeString(34, 2211, 73); }
        public static string Text35() { return Cache[35] ?? DecodeString(35, 2284, 55); }
        public static string Text36() { return Cache[36] ?? DecodeString(36, 2339, 66); }
        public static string Text37() { return Cache[37] ?? DecodeString(37, 2405, 31); }
        /// <summary>
        /// At 164 bytes this span runs from 2436 through 2599, and the next accessor starts at 2436
        /// + 164 = 2600. A span whose bytes end partway through a multi-byte UTF-8 sequence decodes
        /// that tail as a replacement character, because Encoding.UTF8 replaces invalid bytes
        /// rather than throwing.
        /// </summary>
        public static string Text38() { return Cache[38] ?? DecodeString(38, 2436, 164); }
        public static string Text39() { return Cache[39] ?? DecodeString(39, 2600, 56); }
        public static string Text40() { return Cache[40] ?? DecodeString(40, 2656, 55); }
        public static string Text41() { return Cache[41] ?? DecodeString(41, 2711, 86); }
        public static string Text42() { return Cache[42] ?? DecodeString(42, 2797, 96); }
        public static string Text43() { return Cache[43] ?? DecodeString(43, 2893, 33); }
        public static string Text44() { return Cache[44] ?? DecodeString(44, 2926, 79); }
        public static string Text45() { return Cache[45] ?? DecodeString(45, 3005, 125); }
        public static string Text46() { return Cache[46] ?? DecodeString(46, 3130, 85); }
        public static string Text47() { return Cache[47] ?? DecodeString(47, 3215, 110); }
        /// <summary>
        /// A 226-byte span, bytes 3325 through 3550. The next entry starts at 3551.
        /// </summary>
        public static string Text48() { return Cache[48] ?? DecodeString(48, 3325, 226); }
        public static string Text49() { return Cache[49] ?? DecodeString(49, 3551, 22); }
        public static string Text50() { return Cache[50] ?? DecodeString(50, 3573, 173); }
        public static string Text51() { return Cache[51] ?? DecodeString(51, 3746, 127); }
        public static string Text52() { return Cache[52] ?? DecodeString(52, 3873, 39); }
        public static string Text53() { return Cache[53] ?? DecodeString(53, 3912, 36); }
        public static string Text54() { return Cache[54] ?? DecodeString(54, 3948, 35); }
        public static string Text55() { return Cache[55] ?? DecodeString(55, 3983, 91); }
        public static string Text56() { return Cache[56] ?? DecodeString(56, 4074, 34); }
        public static string Text57() { return Cache[57] ?? DecodeString(57, 4108, 92); }
        public static string Text58() { return Cache[58] ?? DecodeString(58, 4200, 51); }
        public static string Text59() { return Cache[59] ?? DecodeString(59, 4251, 29); }
        public static string Text60() { return Cache[60] ?? DecodeString(60, 4280, 50); }
        public static string Text61() { return Cache[61] ?? DecodeString(61, 4330, 54); }
        public static string Text62() { return Cache[62] ?? DecodeString(62, 4384, 87); }
        public static string Text63() { return Cache[63] ?? DecodeString(63, 4471, 136); }
        public static string Text64() { return Cache[64] ?? DecodeString(64, 4607, 91); }
        public static string Text65() { return Cache[65] ?? DecodeString(65, 4698, 61); }
        public static string Text66() { return Cache[66] ?? DecodeString(66, 4759, 45); }
        public static string Text67() { return Cache[67] ?? DecodeString(67, 4804, 68); }
        public static string Text68() { return Cache[68] ?? DecodeString(68, 4872, 54); }
        public static string Text69() { return Cache[69] ?? DecodeString(69, 4926, 51); }
        public static string Text70() { return Cache[70] ?? DecodeString(70, 4977, 19); }
        public static string Text71() { return Cache[71] ?? DecodeString(71, 4996, 138); }
        public static string Text72() { return Cache[72] ?? DecodeString(72, 5134, 26); }
        public static string Text73() { return Cache[73] ?? DecodeString(73, 5160, 74); }
        public static string Text74() { return Cache[74] ?? DecodeString(74, 5234, 69); }
        public static string Text75() { return Cache[75] ?? DecodeString(75, 5303, 69); }
        /// <summary>
        /// The longest span in the table: 239 bytes from 5372 through 5610. 5372 + 239 = 5611 is
        /// the offset of the next accessor.
        /// </summary>
        public static string Text76() { return Cache[76] ?? DecodeString(76, 5372, 239); }
        public static string Text77() { return Cache[77] ?? DecodeString(77, 5611, 58); }
        public static string Text78() { return Cache[78] ?? DecodeString(78, 5669, 43); }
        public static string Text79() { return Cache[79] ?? DecodeString(79, 5712, 123); }
        public static string Text80() { return Cache[80] ?? DecodeString(80, 5835, 37); }
        public static string Text81() { return Cache[81] ?? DecodeString(81, 5872, 49); }
        public static string Text82() { return Cache[82] ?? DecodeString(82, 5921, 47); }
        public static string Text83() { return Cache[83] ?? DecodeString(83, 5968, 72); }
        public static string Text84() { return Cache[84] ?? DecodeString(84, 6040, 91); }
        public static string Text85() { return Cache[85] ?? DecodeString(85, 6131, 88); }
        public static string Text86() { return Cache[86] ?? DecodeString(86, 6219, 60); }
        public static string Text87() { return Cache[87] ?? DecodeString(87, 6279, 119); }
        public static string Text88() { return Cache[88] ?? DecodeString(88, 6398, 60); }
        public static string Text89() { return Cache[89] ?? DecodeString(89, 6458, 88); }
        public static string Text90() { return Cache[90] ?? DecodeString(90, 6546, 93); }
        /// <summary>
        /// A length of zero decodes to an empty string. That string is not null, so it is stored
        /// and returned from the cache on later calls just like a longer entry. Because the span is
        /// empty, its offset 6639 is also the next entry's offset.
        /// </summary>
        public static string Text91() { return Cache[91] ?? DecodeString(91, 6639, 0); }
        /// <summary>
        /// This entry shares offset 6639 with the empty entry before it, since 6639 + 0 = 6639. It
        /// reads bytes 6639 through 6668, and the next entry starts at 6669.
        /// </summary>
        public static string Text92() { return Cache[92] ?? DecodeString(92, 6639, 30); }
        public static string Text93() { return Cache[93] ?? DecodeString(93, 6669, 21); }
        public static string Text94() { return Cache[94] ?? DecodeString(94, 6690, 35); }
        public static string Text95() { return Cache[95] ?? DecodeString(95, 6725, 36); }
        public static string Text96() { return Cache[96] ?? DecodeString(96, 6761, 62); }
        /// <summary>
        /// A 5-byte span at 6823 through 6827; it decodes to between two and five characters,
        /// depending on how many of its bytes form multi-byte sequences.
        /// </summary>
        public static string Text97() { return Cache[97] ?? DecodeString(97, 6823, 5); }
        public static string Text98() { return Cache[98] ?? DecodeString(98, 6828, 31); }
        public static string Text99() { return Cache[99] ?? DecodeString(99, 6859, 66); }
        public static string Text100() { return Cache[100] ?? DecodeString(100, 6925, 7); }
        public static string Text101() { return Cache[101] ?? DecodeString(101, 6932, 17); }
        public static string Text102() { return Cache[102] ?? DecodeString(102, 6949, 32); }
        public static string Text103() { return Cache[103] ?? DecodeString(103, 6981, 20); }
        public static string Text104() { return Cache[104] ?? DecodeString(104, 7001, 50); }
        public static string Text105() { return Cache[105] ?? DecodeString(105, 7051, 123); }
        public static string Text106() { return Cache[106] ?? DecodeString(106, 7174, 46); }
        public static string Text107() { return Cache[107] ?? DecodeString(107, 7220, 23); }
        public static string Text108() { return Cache[108] ?? DecodeString(108, 7243, 12); }
        /// <summary>
        /// Two bytes, 7255 and 7256. They decode to one character if they form a single two-byte
        /// sequence, and to two characters otherwise.
        /// </summary>
        public static string Text109() { return Cache[109] ?? DecodeString(109, 7255, 2); }
        public static string Text110() { return Cache[110] ?? DecodeString(110, 7257, 14); }
        public static string Text111() { return Cache[111] ?? DecodeString(111, 7271, 4); }
        public static string Text112() { return Cache[112] ?? DecodeString(112, 7275, 6); }
        public static string Text113() { return Cache[113] ?? DecodeString(113, 7281, 3); }
        public static string Text114() { return Cache[114] ?? DecodeString(114, 7284, 4); }
        public static string Text115() { return Cache[115] ?? DecodeString(115, 7288, 5); }
        public static string Text116() { return Cache[116] ?? DecodeString(116, 7293, 8); }
        public static string Text117() { return Cache[117] ?? DecodeString(117, 7301, 8); }
        public static string Text118() { return Cache[118] ?? DecodeString(118, 7309, 26); }
        /// <summary>
        /// A 146-byte span from 7335 through 7480; 7335 + 146 = 7481 starts the next entry.
        /// </summary>
        public static string Text119() { return Cache[119] ?? DecodeString(119, 7335, 146); }
        public static string Text120() { return Cache[120] ?? DecodeString(120, 7481, 6); }
        public static string Text121() { return Cache[121] ?? DecodeString(121, 7487, 15); }
        public static string Text122() { return Cache[122] ?? DecodeString(122, 7502, 8); }
        public static string Text123() { return Cache[123] ?? DecodeString(123, 7510, 23); }
        public static string Text124() { return Cache[124] ?? DecodeString(124, 7533, 10); }
        public static string Text125() { return Cache[125] ?? DecodeString(125, 7543, 60); }
        public static string Text126() { return Cache[126] ?? DecodeString(126, 7603, 9); }
        public static string Text127() { return Cache[127] ?? DecodeString(127, 7612, 114); }
        public static string Text128() { return Cache[128] ?? DecodeString(128, 7726, 14); }
        public static string Text129() { return Cache[129] ?? DecodeString(129, 7740, 18); }
        public static string Text130() { return Cache[130] ?? DecodeString(130, 7758, 21); }
        public static string Text131() { return Cache[131] ?? DecodeString(131, 7779, 15); }
        public static string Text132() { return Cache[132] ?? DecodeString(132, 7794, 76); }
        public static string Text133() { return Cache[133] ?? DecodeString(133, 7870, 12); }
        public static string Text134() { return Cache[134] ?? DecodeString(134, 7882, 31); }
        /// <summary>
        /// An 83-byte span at 7913 through 7995. The next offset is 7996, which the accessor after
        /// it uses.
        /// </summary>
        public static string Text135() { return Cache[135] ?? DecodeString(135, 7913, 83); }
        public static string Text136() { return Cache[136] ?? DecodeString(136, 7996, 9); }
        public static string Text137() { return Cache[137] ?? DecodeString(137, 8005, 12); }
        public static string Text138() { return Cache[138] ?? DecodeString(138, 8017, 42); }
        public static string Text139() { return Cache[139] ?? DecodeString(139, 8059, 20); }
        public static string Text140() { return Cache[140] ?? DecodeString(140, 8079, 11); }
        public static string Text141() { return Cache[141] ?? DecodeString(141, 8090, 41); }
        public static string Text142() { return Cache[142] ?? DecodeString(142, 8131, 4); }
        public static string Text143() { return Cache[143] ?? DecodeString(143, 8135, 6); }
        public static string Text144() { return Cache[144] ?? DecodeString(144, 8141, 5); }
        public static string Text145() { return Cache[145] ?? DecodeString(145, 8146, 6); }
        public static string Text146() { return Cache[146] ?? DecodeString(146, 8152, 6); }
        public static string Text147() { return Cache[147] ?? DecodeString(147, 8158, 70); }
        public static string Text148() { return Cache[148] ?? DecodeString(148, 8228, 38); }
        public static string Text149() { return Cache[149] ?? DecodeString(149, 8266, 35); }
        public static string Text150() { return Cache[150] ?? DecodeString(150, 8301, 84); }
        public static string Text151() { return Cache[151] ?? DecodeString(151, 8385, 35); }
        public static string Text152() { return Cache[152] ?? DecodeString(152, 8420, 9); }
        public static string Text153() { return Cache[153] ?? DecodeString(153, 8429, 31); }
        public static string Text154() { return Cache[154] ?? DecodeString(154, 8460, 24); }
        public static string Text155() { return Cache[155] ?? DecodeString(155, 8484, 74); }
        public static string Text156() { return Cache[156] ?? DecodeString(156, 8558, 61); }
        public static string Text157() { return Cache[157] ?? DecodeString(157, 8619, 96); }
        public static string Text158() { return Cache[158] ?? DecodeString(158, 8715, 44); }
        public static string Text159() { return Cache[159] ?? DecodeString(159, 8759, 5); }
        public static string Text160() { return Cache[160] ?? DecodeString(160, 8764, 34); }
        /// <summary>
        /// A one-byte span at offset 8798. A single byte below 0x80 decodes to that one character.
        /// Any other lone byte is an incomplete UTF-8 sequence, and Encoding.UTF8 turns it into a
        /// single replacement character.
        /// </summary>
        public static string Text161() { return Cache[161] ?? DecodeString(161, 8798, 1); }
        public static string Text162() { return Cache[162] ?? DecodeString(162, 8799, 30); }
        public static string Text163() { return Cache[163] ?? DecodeString(163, 8829, 3); }
        public static string Text164() { return Cache[164] ?? DecodeString(164, 8832, 22); }
        public static string Text165() { return Cache[165] ?? DecodeString(165, 8854, 1); }
        public static string Text166() { return Cache[166] ?? DecodeString(166, 8855, 23); }
        public static string Text167() { return Cache[167] ?? DecodeString(167, 8878, 25); }
        public static string Text168() { return Cache[168] ?? DecodeString(168, 8903, 7); }
        public static string Text169() { return Cache[169] ?? DecodeString(169, 8910, 56); }
        public static string Text170() { return Cache[170] ?? DecodeString(170, 8966, 63); }
        public static string Text171() { return Cache[171] ?? DecodeString(171, 9029, 72); }
        /// <summary>
        /// A 141-byte span, bytes 9101 through 9241; the next accessor starts at 9242.
        /// </summary>
        public static string Text172() { return Cache[172] ?? DecodeString(172, 9101, 141); }
        public static string Text173() { return Cache[173] ?? DecodeString(173, 9242, 61); }
        public static string Text174() { return Cache[174] ?? DecodeString(174, 9303, 15); }
        public static string Text175() { return Cache[175] ?? DecodeString(175, 9318, 38); }
        public static string Text176() { return Cache[176] ?? DecodeString(176, 9356, 5); }
        public static string Text177() { return Cache[177] ?? DecodeString(177, 9361, 24); }
        public static string Text178() { return Cache[178] ?? DecodeString(178, 9385, 21); }
        public static string Text179() { return Cache[179] ?? DecodeString(179, 9406, 24); }
        public static string Text180() { return Cache[180] ?? DecodeString(180, 9430, 48); }
        public static string Text181() { return Cache[181] ?? DecodeString(181, 9478, 26); }
        public static string Text182() { return Cache[182] ?? DecodeString(182, 9504, 71); }
        public static string Text183() { return Cache[183] ?? DecodeString(183, 9575, 9); }
        public static string Text184() { return Cache[184] ?? DecodeString(184, 9584, 31); }
        public static string Text185() { return Cache[185] ?? DecodeString(185, 9615, 13); }
        public static string Text186() { return Cache[186] ?? DecodeString(186, 9628, 77); }
        public static string Text187() { return Cache[187] ?? DecodeString(187, 9705, 13); }
        public static string Text188() { return Cache[188] ?? DecodeString(188, 9718, 31); }
        public static string Text189() { return Cache[189] ?? DecodeString(189, 9749, 16); }
        public static string Text190() { return Cache[190] ?? DecodeString(190, 9765, 34); }
        public static string Text191() { return Cache[191] ?? DecodeString(191, 9799, 11); }
        public static string Text192() { return Cache[192] ?? DecodeString(192, 9810, 27); }
        public static string Text193() { return Cache[193] ?? DecodeString(193, 9837, 10); }
        public static string Text194() { return Cache[194] ?? DecodeString(194, 9847, 40); }
        public static string Text195() { return Cache[195] ?? DecodeString(195, 9887, 16); }
        /// <summary>
        /// Another one-byte span, at offset 9903; the next entry begins at 9904.
        /// </summary>
        public static string Text196() { return Cache[196] ?? DecodeString(196, 9903, 1); }
        public static string Text197() { return Cache[197] ?? DecodeString(197, 9904, 32); }
        public static string Text198() { return Cache[198] ?? DecodeString(198, 9936, 69); }
        /// <summary>
        /// Bytes 10005 through 10019. As with every entry, the offset here is fixed in code, so
        /// growing an earlier entry's bytes would make this accessor read the wrong span rather
        /// than fail.
        /// </summary>
        public static string Text199() { return Cache[199] ?? DecodeString(199, 10005, 15); }
        public static string Text200() { return Cache[200] ?? DecodeString(200, 10020, 57); }
        public static string Text201() { return Cache[201] ?? DecodeString(201, 10077, 18); }
        public static string Text202() { return Cache[202] ?? DecodeString(202, 10095, 20); }
        public static string Text203() { return Cache[203] ?? DecodeString(203, 10115, 17); }
        public static string Text204() { return Cache[204] ?? DecodeString(204, 10132, 25); }
        public static string Text205() { return Cache[205] ?? DecodeString(205, 10157, 65); }
        public static string Text206() { return Cache[206] ?? DecodeString(206, 10222, 39); }
        /// <summary>
        /// This and the next two accessors each read 25 bytes: 10261, 10286 and 10311 are
        /// consecutive multiples of 25 apart. Equal lengths say nothing about equal content, and
        /// each entry keeps its own cache slot.
        /// </summary>
        public static string Text207() { return Cache[207] ?? DecodeString(207, 10261, 25); }
        public static string Text208() { return Cache[208] ?? DecodeString(208, 10286, 25); }
        public static string Text209() { return Cache[209] ?? DecodeString(209, 10311, 25); }
        public static string Text210() { return Cache[210] ?? DecodeString(210, 10336, 19); }
        public static string Text211() { return Cache[211] ?? DecodeString(211, 10355, 43); }
        public static string Text212() { return Cache[212] ?? DecodeString(212, 10398, 72); }
        public static string Text213() { return Cache[213] ?? DecodeString(213, 10470, 63); }
        public static string Text214() { return Cache[214] ?? DecodeString(214, 10533, 28); }
        public static string Text215() { return Cache[215] ?? DecodeString(215, 10561, 35); }
        public static string Text216() { return Cache[216] ?? DecodeString(216, 10596, 38); }
        public static string Text217() { return Cache[217] ?? DecodeString(217, 10634, 28); }
        public static string Text218() { return Cache[218] ?? DecodeString(218, 10662, 45); }
        public static string Text219() { return Cache[219] ?? DecodeString(219, 10707, 65); }
        public static string Text220() { return Cache[220] ?? DecodeString(220, 10772, 6); }
        public static string Text221() { return Cache[221] ?? DecodeString(221, 10778, 5); }
        public static string Text222() { return Cache[222] ?? DecodeString(222, 10783, 15); }
        public static string Text223() { return Cache[223] ?? DecodeString(223, 10798, 46); }
        public static string Text224() { return Cache[224] ?? DecodeString(224, 10844, 32); }
        public static string Text225() { return Cache[225] ?? DecodeString(225, 10876, 6); }
        public static string Text226() { return Cache[226] ?? DecodeString(226, 10882, 4); }
        public static string Text227() { return Cache[227] ?? DecodeString(227, 10886, 8); }
        public static string Text228() { return Cache[228] ?? DecodeString(228, 10894, 8); }
        public static string Text229() { return Cache[229] ?? DecodeString(229, 10902, 5); }
        /// <summary>
        /// A single byte at offset 10907, followed by the next entry at 10908.
        /// </summary>
        public static string Text230() { return Cache[230] ?? DecodeString(230, 10907, 1); }
        public static string Text231() { return Cache[231] ?? DecodeString(231, 10908, 5); }
        public static string Text232() { return Cache[232] ?? DecodeString(232, 10913, 5); }
        public static string Text233() { return Cache[233] ?? DecodeString(233, 10918, 7); }
        public static string Text234() { return Cache[234] ?? DecodeString(234, 10925, 7); }
        public static string Text235() { return Cache[235] ?? DecodeString(235, 10932, 8); }
        public static string Text236() { return Cache[236] ?? DecodeString(236, 10940, 10); }
        public static string Text237() { return Cache[237] ?? DecodeString(237, 10950, 51); }
        public static string Text238() { return Cache[238] ?? DecodeString(238, 11001, 17); }
        /// <summary>
        /// A 3-byte span at 11018 through 11020. The next accessor reads the adjacent 3 bytes,
        /// 11021 through 11023. Even if both decode to the same text, each is decoded and cached in
        /// its own slot.
        /// </summary>
        public static string Text239() { return Cache[239] ?? DecodeString(239, 11018, 3); }
        public static string Text240() { return Cache[240] ?? DecodeString(240, 11021, 3); }
        public static string Text241() { return Cache[241] ?? DecodeString(241, 11024, 16); }
        public static string Text242() { return Cache[242] ?? DecodeString(242, 11040, 37); }
        public static string Text243() { return Cache[243] ?? DecodeString(243, 11077, 29); }
        public static string Text244() { return Cache[244] ?? DecodeString(244, 11106, 30); }
        /// <summary>
        /// Two bytes at 11136 and 11137; the next entry starts at 11138.
        /// </summary>
        public static string Text245() { return Cache[245] ?? DecodeString(245, 11136, 2); }
        public static string Text246() { return Cache[246] ?? DecodeString(246, 11138, 10); }
        public static string Text247() { return Cache[247] ?? DecodeString(247, 11148, 30); }
        public static string Text248() { return Cache[248] ?? DecodeString(248, 11178, 63); }
        public static string Text249() { return Cache[249] ?? DecodeString(249, 11241, 82); }
        public static string Text250() { return Cache[250] ?? DecodeString(250, 11323, 31); }
        public static string Text251() { return Cache[251] ?? DecodeString(251, 11354, 99); }
        public static string Text252() { return Cache[252] ?? DecodeString(252, 11453, 24); }
        public static string Text253() { return Cache[253] ?? DecodeString(253, 11477, 30); }
        public static string Text254() { return Cache[254] ?? DecodeString(254, 11507, 4); }
        public static string Text255() { return Cache[255] ?? DecodeString(255, 11511, 8); }
        public static string Text256() { return Cache[256] ?? DecodeString(256, 11519, 24); }
        public static string Text257() { return Cache[257] ?? DecodeString(257, 11543, 94); }
        public static string Text258() { return Cache[258] ?? DecodeString(258, 11637, 14); }
        public static string Text259() { return Cache[259] ?? DecodeString(259, 11651, 4); }
        public static string Text260() { return Cache[260] ?? DecodeString(260, 11655, 5); }
        public static string Text261() { return Cache[261] ?? DecodeString(261, 11660, 20); }
        public static string Text262() { return Cache[262] ?? DecodeString(262, 11680, 80); }
        public static string Text263() { return Cache[263] ?? DecodeString(263, 11760, 82); }
        public static string Text264() { return Cache[264] ?? DecodeString(264, 11842, 61); }
        public static string Text265() { return Cache[265] ?? DecodeString(265, 11903, 14); }
        public static string Text266() { return Cache[266] ?? DecodeString(266, 11917, 37); }
        public static string Text267() { return Cache[267] ?? DecodeString(267, 11954, 34); }
        public static string Text268() { return Cache[268] ?? DecodeString(268, 11988, 24); }
        public static string Text269() { return Cache[269] ?? DecodeString(269, 12012, 18); }
        public static string Text270() { return Cache[270] ?? DecodeString(270, 12030, 18); }
        public static string Text271() { return Cache[271] ?? DecodeString(271, 12048, 54); }
        public static string Text272() { return Cache[272] ?? DecodeString(272, 12102, 7); }
        public static string Text273() { return Cache[273] ?? DecodeString(273, 12109, 13); }
        public static string Text274() { return Cache[274] ?? DecodeString(274, 12122, 37); }
        public static string Text275() { return Cache[275] ?? DecodeString(275, 12159, 84); }
        /// <summary>
        /// The first of three consecutive one-byte spans, at offsets 12243, 12244 and 12245. Each
        /// is decoded and cached independently, and the entry after them starts at 12246.
        /// </summary>
        public static string Text276() { return Cache[276] ?? DecodeString(276, 12243, 1); }
        /// <summary>
        /// The middle one-byte span, at offset 12244.
        /// </summary>
        public static string Text277() { return Cache[277] ?? DecodeString(277, 12244, 1); }
        /// <summary>
        /// The last of the three one-byte spans, at offset 12245.
        /// </summary>
        public static string Text278() { return Cache[278] ?? DecodeString(278, 12245, 1); }
        public static string Text279() { return Cache[279] ?? DecodeString(279, 12246, 6); }
        public static string Text280() { return Cache[280] ?? DecodeString(280, 12252, 68); }
        public static string Text281() { return Cache[281] ?? DecodeString(281, 12320, 6); }
        /// <summary>
        /// This 6-byte span at 12326 directly follows another 6-byte span at 12320. The next entry
        /// starts at 12332.
        /// </summary>
        public static string Text282() { return Cache[282] ?? DecodeString(282, 12326, 6); }
        public static string Text283() { return Cache[283] ?? DecodeString(283, 12332, 18); }
        public static string Text284() { return Cache[284] ?? DecodeString(284, 12350, 8); }
        public static string Text285() { return Cache[285] ?? DecodeString(285, 12358, 6); }
        public static string Text286() { return Cache[286] ?? DecodeString(286, 12364, 7); }
        public static string Text287() { return Cache[287] ?? DecodeString(287, 12371, 12); }
        public static string Text288() { return Cache[288] ?? DecodeString(288, 12383, 11); }
        public static string Text289() { return Cache[289] ?? DecodeString(289, 12394, 25); }
        public static string Text290() { return Cache[290] ?? DecodeString(290, 12419, 11); }
        public static string Text291() { return Cache[291] ?? DecodeString(291, 12430, 13); }
        public static string Text292() { return Cache[292] ?? DecodeString(292, 12443, 16); }
        public static string Text293() { return Cache[293] ?? DecodeString(293, 12459, 36); }
        public static string Text294() { return Cache[294] ?? DecodeString(294, 12495, 4); }
        public static string Text295() { return Cache[295] ?? DecodeString(295, 12499, 33); }
        /// <summary>
        /// A 124-byte span from 12532 through 12655; 12532 + 124 = 12656 is the next offset.
        /// </summary>
        public static string Text296() { return Cache[296] ?? DecodeString(296, 12532, 124); }
        public static string Text297() { return Cache[297] ?? DecodeString(297, 12656, 5); }
        public static string Text298() { return Cache[298] ?? DecodeString(298, 12661, 59); }
        public static string Text299() { return Cache[299] ?? DecodeString(299, 12720, 74); }
        public static string Text300() { return Cache[300] ?? DecodeString(300, 12794, 97); }
        public static string Text301() { return Cache[301] ?? DecodeString(301, 12891, 30); }
        public static string Text302() { return Cache[302] ?? DecodeString(302, 12921, 8); }
        public static string Text303() { return Cache[303] ?? DecodeString(303, 12929, 21); }
        public static string Text304() { return Cache[304] ?? DecodeString(304, 12950, 8); }
        public static string Text305() { return Cache[305] ?? DecodeString(305, 12958, 8); }
        public static string Text306() { return Cache[306] ?? DecodeString(306, 12966, 39); }
        /// <summary>
        /// A single byte at offset 13005. The entry after it starts at 13006 with 41 bytes.
        /// </summary>
        public static string Text307() { return Cache[307] ?? DecodeString(307, 13005, 1); }
        public static string Text308() { return Cache[308] ?? DecodeString(308, 13006, 41); }
        public static string Text309() { return Cache[309] ?? DecodeString(309, 13047, 25); }
        public static string Text310() { return Cache[310] ?? DecodeString(310, 13072, 27); }
        public static string Text311() { return Cache[311] ?? DecodeString(311, 13099, 35); }
        public static string Text312() { return Cache[312] ?? DecodeString(312, 13134, 61); }
        public static string Text313() { return Cache[313] ?? DecodeString(313, 13195, 6); }
        public static string Text314() { return Cache[314] ?? DecodeString(314, 13201, 8); }
        public static string Text315() { return Cache[315] ?? DecodeString(315, 13209, 22); }
        public static string Text316() { return Cache[316] ?? DecodeString(316, 13231, 38); }
        public static string Text317() { return Cache[317] ?? DecodeString(317, 13269, 89); }
        public static string Text318() { return Cache[318] ?? DecodeString(318, 13358, 9); }
        public static string Text319() { return Cache[319] ?? DecodeString(319, 13367, 5); }
        public static string Text320() { return Cache[320] ?? DecodeString(320, 13372, 47); }
        public static string Text321() { return Cache[321] ?? DecodeString(321, 13419, 65); }
        public static string Text322() { return Cache[322] ?? DecodeString(322, 13484, 19); }
        public static string Text323() { return Cache[323] ?? DecodeString(323, 13503, 14); }
        public static string Text324() { return Cache[324] ?? DecodeString(324, 13517, 15); }
        public static string Text325() { return Cache[325] ?? DecodeString(325, 13532, 17); }
        public static string Text326() { return Cache[326] ?? DecodeString(326, 13549, 8); }
        public static string Text327() { return Cache[327] ?? DecodeString(327, 13557, 1); }
        public static string Text328() { return Cache[328] ?? DecodeString(328, 13558, 69); }
        public static string Text329() { return Cache[329] ?? DecodeString(329, 13627, 56); }
        public static string Text330() { return Cache[330] ?? DecodeString(330, 13683, 32); }
        public static string Text331() { return Cache[331] ?? DecodeString(331, 13715, 78); }
        public static string Text332() { return Cache[332] ?? DecodeString(332, 13793, 45); }
        public static string Text333() { return Cache[333] ?? DecodeString(333, 13838, 39); }
        public static string Text334() { return Cache[334] ?? DecodeString(334, 13877, 32); }
        public static string Text335() { return Cache[335] ?? DecodeString(335, 13909, 37); }
        public static string Text336() { return Cache[336] ?? DecodeString(336, 13946, 9); }
        /// <summary>
        /// The first of two consecutive one-byte spans, at 13955 and 13956.
        /// </summary>
        public static string Text337() { return Cache[337] ?? DecodeString(337, 13955, 1); }
        /// <summary>
        /// The second one-byte span, at offset 13956; the next entry starts at 13957.
        /// </summary>
        public static string Text338() { return Cache[338] ?? DecodeString(338, 13956, 1); }
        public static string Text339() { return Cache[339] ?? DecodeString(339, 13957, 37); }
        public static string Text340() { return Cache[340] ?? DecodeString(340, 13994, 49); }
        public static string Text341() { return Cache[341] ?? DecodeString(341, 14043, 28); }
        public static string Text342() { return Cache[342] ?? DecodeString(342, 14071, 26); }
        public static string Text343() { return Cache[343] ?? DecodeString(343, 14097, 32); }
        public static string Text344() { return Cache[344] ?? DecodeString(344, 14129, 27); }
        public static string Text345() { return Cache[345] ?? DecodeString(345, 14156, 27); }
        public static string Text346() { return Cache[346] ?? DecodeString(346, 14183, 21); }
        public static string Text347() { return Cache[347] ?? DecodeString(347, 14204, 19); }
        public static string Text348() { return Cache[348] ?? DecodeString(348, 14223, 46); }
        public static string Text349() { return Cache[349] ?? DecodeString(349, 14269, 20); }
        public static string Text350() { return Cache[350] ?? DecodeString(350, 14289, 21); }
        public static string Text351() { return Cache[351] ?? DecodeString(351, 14310, 31); }
        public static string Text352() { return Cache[352] ?? DecodeString(352, 14341, 13); }
        public static string Text353() { return Cache[353] ?? DecodeString(353, 14354, 8); }
        public static string Text354() { return Cache[354] ?? DecodeString(354, 14362, 22); }
        public static string Text355() { return Cache[355] ?? DecodeString(355, 14384, 7); }
        public static string Text356() { return Cache[356] ?? DecodeString(356, 14391, 49); }
        public static string Text357() { return Cache[357] ?? DecodeString(357, 14440, 6); }
        public static string Text358() { return Cache[358] ?? DecodeString(358, 14446, 7); }
        public static string Text359() { return Cache[359] ?? DecodeString(359, 14453, 46); }
        public static string Text360() { return Cache[360] ?? DecodeString(360, 14499, 4); }
        public static string Text361() { return Cache[361] ?? DecodeString(361, 14503, 23); }
        public static string Text362() { return Cache[362] ?? DecodeString(362, 14526, 14); }
        public static string Text363() { return Cache[363] ?? DecodeString(363, 14540, 3); }
        public static string Text364() { return Cache[364] ?? DecodeString(364, 14543, 7); }
        /// <summary>
        /// Two bytes at 14550 and 14551. They yield one or two characters, as with any two-byte
        /// span.
        /// </summary>
        public static string Text365() { return Cache[365] ?? DecodeString(365, 14550, 2); }
        /// <summary>
        /// A 116-byte span from 14552 through 14667; the next accessor starts at 14668.
        /// </summary>
        public static string Text366() { return Cache[366] ?? DecodeString(366, 14552, 116); }
        public static string Text367() { return Cache[367] ?? DecodeString(367, 14668, 96); }
        public static string Text368() { return Cache[368] ?? DecodeString(368, 14764, 8); }
        public static string Text369() { return Cache[369] ?? DecodeString(369, 14772, 7); }
        public static string Text370() { return Cache[370] ?? DecodeString(370, 14779, 4); }
        public static string Text371() { return Cache[371] ?? DecodeString(371, 14783, 9); }
        public static string Text372() { return Cache[372] ?? DecodeString(372, 14792, 7); }
        /// <summary>
        /// The last entry: 8 bytes from 14799 through 14806, stored in slot 373. 14799 + 8 = 14807
        /// is the minimum length of EncodedData for every accessor to succeed, and 373 + 1 = 374 is
        /// the minimum length of Cache. No accessor here reads bytes past offset 14806.
        /// </summary>
        public static string Text373() { return Cache[373] ?? DecodeString(373, 14799, 8); }
    }
}
