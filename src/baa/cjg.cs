/*
 * Serves a fixed table of text values out of one shared UTF-8 byte array, decoding each value the
 * first time it is asked for and keeping the result for later calls. Each public accessor owns one
 * slot of the string cache and one byte range of the array. It checks its slot first and calls the
 * shared private decoder only when the slot is null; the decoder reads the range, writes the slot
 * and returns the text. The byte ranges follow one another with no gaps or overlaps, 364 of them
 * from offset 0 up to byte 11473. Both arrays are static and shared by all callers, and both must
 * be assigned before the first accessor runs.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace baa
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    partial class cjg
    {
        /// <summary>
        /// Source bytes for every value, read as UTF-8. It must hold at least 11473 bytes, because
        /// the last range starts at 11466 and runs 7 bytes; a shorter array makes the later
        /// accessors throw ArgumentOutOfRangeException from GetString. The accessors only read it,
        /// so changing its contents after a value has been cached does not change that cached
        /// value.
        /// </summary>
        internal static byte[] ivc;
        /// <summary>
        /// Decoded-value cache indexed 0 through 363, one slot per accessor, so it needs at least
        /// 364 elements. A null slot means the value has not been decoded yet. Setting a slot back
        /// to null makes the next call decode that value again from ivc.
        /// </summary>
        internal static string[] ivd;

        /// <summary>
        /// Decodes length bytes starting at offset, stores the string at index and returns it.
        /// Length counts bytes, not characters, so a range holding multi-byte UTF-8 characters
        /// gives a shorter string. Bytes that are not valid UTF-8 come back as U+FFFD replacement
        /// characters, not as an exception. No lock guards the write, so two threads that both find
        /// the slot null may both decode; each stores an equal string and the later write wins.
        /// </summary>
        private static string ive(int index, int offset, int length)
        {
            // GetString checks the range against ivc before anything is stored. A null array
            // throws ArgumentNullException, and offset plus length past the end throws
            // ArgumentOutOfRangeException. Either way the slot stays null, so the next call tries
            // again.
            string value = Encoding.UTF8.GetString(ivc, offset, length);
            // Storing before returning is what lets later calls skip decoding. The index passed in
            // must be the slot the calling accessor reads; otherwise that accessor decodes on
            // every call and puts its text into another accessor's slot.
            ivd[index] = value;
            return value;
        }
        /// <summary>
        /// Each accessor has this shape: the ?? returns the cached slot when it is non-null and
        /// otherwise calls ive with the same index and the accessor's own byte range. For A, offset
        /// 0 and length 31 cover bytes 0 to 30 and feed slot 0, and the next range starts at 0 + 31
        /// = 31.
        /// </summary>
        public static string A()
        {
            return ivd[0] ?? ive(0, 0, 31);
        }

        /// <summary>
        /// Worked chain: range 31 to 61 ends at 31 + 31 = 62, which is where B starts. Every later
        /// offset is the previous offset plus the previous length, so lengthening one range means
        /// shifting every offset after it.
        /// </summary>
        public static string a()
        {
            return ivd[1] ?? ive(1, 31, 31);
        }

        /// <summary>
        /// Its 70 bytes, 62 to 131, decode to fewer than 70 characters whenever a character takes
        /// more than one UTF-8 byte.
        /// </summary>
        public static string B()
        {
            return ivd[2] ?? ive(2, 62, 70);
        }

        public static string b()
        {
            return ivd[3] ?? ive(3, 132, 35);
        }

        public static string C()
        {
            return ivd[4] ?? ive(4, 167, 34);
        }

        public static string c()
        {
            return ivd[5] ?? ive(5, 201, 28);
        }

        public static string D()
        {
            return ivd[6] ?? ive(6, 229, 63);
        }

        public static string d()
        {
            return ivd[7] ?? ive(7, 292, 30);
        }

        /// <summary>
        /// On a second call the slot is already filled, so this returns the stored string without
        /// reading bytes 322 to 354 again.
        /// </summary>
        public static string E()
        {
            return ivd[8] ?? ive(8, 322, 33);
        }

        public static string e()
        {
            return ivd[9] ?? ive(9, 355, 45);
        }

        public static string F()
        {
            return ivd[10] ?? ive(10, 400, 29);
        }

        public static string f()
        {
            return ivd[11] ?? ive(11, 429, 42);
        }

        public static string G()
        {
            return ivd[12] ?? ive(12, 471, 29);
        }

        public static string g()
        {
            return ivd[13] ?? ive(13, 500, 71);
        }

        public static string H()
        {
            return ivd[14] ?? ive(14, 571, 28);
        }

        public static string h()
        {
            return ivd[15] ?? ive(15, 599, 29);
        }

        public static string I()
        {
            return ivd[16] ?? ive(16, 628, 30);
        }

        /// <summary>
        /// A 5-byte range, 658 to 662; J then starts at 658 + 5 = 663.
        /// </summary>
        public static string i()
        {
            return ivd[17] ?? ive(17, 658, 5);
        }

        public static string J()
        {
            return ivd[18] ?? ive(18, 663, 29);
        }

        public static string j()
        {
            return ivd[19] ?? ive(19, 692, 96);
        }

        /// <summary>
        /// Range 788 plus 91 ends at 879, the same offset the next two accessors start at, because
        /// the one between them takes no bytes.
        /// </summary>
        public static string K()
        {
            return ivd[20] ?? ive(20, 788, 91);
        }

        /// <summary>
        /// Length 0 at offset 879 decodes to an empty string. That result is not null, so it is
        /// cached like any other and later calls return it without calling ive. L reads from the
        /// same offset 879 because this range uses no bytes.
        /// </summary>
        public static string k()
        {
            return ivd[21] ?? ive(21, 879, 0);
        }

        /// <summary>
        /// Shares its start offset with k; bytes 879 to 891 belong to L alone, since k takes none.
        /// </summary>
        public static string L()
        {
            return ivd[22] ?? ive(22, 879, 13);
        }

        public static string l()
        {
            return ivd[23] ?? ive(23, 892, 15);
        }

        public static string M()
        {
            return ivd[24] ?? ive(24, 907, 27);
        }

        public static string m()
        {
            return ivd[25] ?? ive(25, 934, 23);
        }

        public static string N()
        {
            return ivd[26] ?? ive(26, 957, 37);
        }

        public static string n()
        {
            return ivd[27] ?? ive(27, 994, 31);
        }

        public static string O()
        {
            return ivd[28] ?? ive(28, 1025, 23);
        }

        public static string o()
        {
            return ivd[29] ?? ive(29, 1048, 35);
        }

        public static string P()
        {
            return ivd[30] ?? ive(30, 1083, 23);
        }

        public static string p()
        {
            return ivd[31] ?? ive(31, 1106, 27);
        }

        public static string Q()
        {
            return ivd[32] ?? ive(32, 1133, 38);
        }

        /// <summary>
        /// One of the longer ranges, 119 bytes from 1171, ending at 1290 where R begins.
        /// </summary>
        public static string q()
        {
            return ivd[33] ?? ive(33, 1171, 119);
        }

        public static string R()
        {
            return ivd[34] ?? ive(34, 1290, 57);
        }

        public static string r()
        {
            return ivd[35] ?? ive(35, 1347, 106);
        }

        public static string S()
        {
            return ivd[36] ?? ive(36, 1453, 79);
        }

        public static string s()
        {
            return ivd[37] ?? ive(37, 1532, 96);
        }

        public static string T()
        {
            return ivd[38] ?? ive(38, 1628, 65);
        }

        public static string t()
        {
            return ivd[39] ?? ive(39, 1693, 50);
        }

        public static string U()
        {
            return ivd[40] ?? ive(40, 1743, 41);
        }

        public static string u()
        {
            return ivd[41] ?? ive(41, 1784, 13);
        }

        public static string V()
        {
            return ivd[42] ?? ive(42, 1797, 14);
        }

        public static string v()
        {
            return ivd[43] ?? ive(43, 1811, 67);
        }

        /// <summary>
        /// W, w, X, x and Y each take 7 bytes, starting at 1878, 1885, 1892, 1899 and 1906, each
        /// start 7 past the one before.
        /// </summary>
        public static string W()
        {
            return ivd[44] ?? ive(44, 1878, 7);
        }

        public static string w()
        {
            return ivd[45] ?? ive(45, 1885, 7);
        }

        public static string X()
        {
            return ivd[46] ?? ive(46, 1892, 7);
        }

        public static string x()
        {
            return ivd[47] ?? ive(47, 1899, 7);
        }

        public static string Y()
        {
            return ivd[48] ?? ive(48, 1906, 7);
        }

        /// <summary>
        /// Begins at 1913, where the 7-byte run above ends (1906 + 7), and takes 31 bytes.
        /// </summary>
        public static string y()
        {
            return ivd[49] ?? ive(49, 1913, 31);
        }

        public static string Z()
        {
            return ivd[50] ?? ive(50, 1944, 27);
        }

        /// <summary>
        /// 105 bytes from 1971 to 2075; aA picks up at 2076.
        /// </summary>
        public static string z()
        {
            return ivd[51] ?? ive(51, 1971, 105);
        }

        public static string aA()
        {
            return ivd[52] ?? ive(52, 2076, 33);
        }

        public static string aa()
        {
            return ivd[53] ?? ive(53, 2109, 22);
        }

        public static string aB()
        {
            return ivd[54] ?? ive(54, 2131, 15);
        }

        /// <summary>
        /// A 4-byte range, 2146 to 2149, filling slot 55.
        /// </summary>
        public static string ab()
        {
            return ivd[55] ?? ive(55, 2146, 4);
        }

        public static string aC()
        {
            return ivd[56] ?? ive(56, 2150, 16);
        }

        public static string ac()
        {
            return ivd[57] ?? ive(57, 2166, 40);
        }

        public static string aD()
        {
            return ivd[58] ?? ive(58, 2206, 52);
        }

        public static string ad()
        {
            return ivd[59] ?? ive(59, 2258, 20);
        }

        public static string aE()
        {
            return ivd[60] ?? ive(60, 2278, 22);
        }

        public static string ae()
        {
            return ivd[61] ?? ive(61, 2300, 22);
        }

        public static string aF()
        {
            return ivd[62] ?? ive(62, 2322, 8);
        }

        public static string af()
        {
            return ivd[63] ?? ive(63, 2330, 26);
        }

        public static string aG()
        {
            return ivd[64] ?? ive(64, 2356, 16);
        }

        public static string ag()
        {
            return ivd[65] ?? ive(65, 2372, 23);
        }

        public static string aH()
        {
            return ivd[66] ?? ive(66, 2395, 16);
        }

        public static string ah()
        {
            return ivd[67] ?? ive(67, 2411, 20);
        }

        public static string aI()
        {
            return ivd[68] ?? ive(68, 2431, 15);
        }

        public static string ai()
        {
            return ivd[69] ?? ive(69, 2446, 21);
        }

        public static string aJ()
        {
            return ivd[70] ?? ive(70, 2467, 15);
        }

        public static string aj()
        {
            return ivd[71] ?? ive(71, 2482, 14);
        }

        public static string aK()
        {
            return ivd[72] ?? ive(72, 2496, 24);
        }

        /// <summary>
        /// A single byte at 2520. One byte decodes to one character only if its value is below
        /// 0x80; any other lone byte is not a complete UTF-8 sequence and yields a replacement
        /// character.
        /// </summary>
        public static string ak()
        {
            return ivd[73] ?? ive(73, 2520, 1);
        }

        public static string aL()
        {
            return ivd[74] ?? ive(74, 2521, 26);
        }

        public static string al()
        {
            return ivd[75] ?? ive(75, 2547, 12);
        }

        public static string aM()
        {
            return ivd[76] ?? ive(76, 2559, 20);
        }

        public static string am()
        {
            return ivd[77] ?? ive(77, 2579, 17);
        }

        public static string aN()
        {
            return ivd[78] ?? ive(78, 2596, 21);
        }

        public static string an()
        {
            return ivd[79] ?? ive(79, 2617, 41);
        }

        /// <summary>
        /// Another one-byte range, 2658, between the 41-byte range that ends there and the 61-byte
        /// range that begins at 2659.
        /// </summary>
        public static string aO()
        {
            return ivd[80] ?? ive(80, 2658, 1);
        }

        public static string ao()
        {
            return ivd[81] ?? ive(81, 2659, 61);
        }

        public static string aP()
        {
            return ivd[82] ?? ive(82, 2720, 87);
        }

        public static string ap()
        {
            return ivd[83] ?? ive(83, 2807, 35);
        }

        public static string aQ()
        {
            return ivd[84] ?? ive(84, 2842, 26);
        }

        public static string aq()
        {
            return ivd[85] ?? ive(85, 2868, 74);
        }

        public static string aR()
        {
            return ivd[86] ?? ive(86, 2942, 88);
        }

        public static string ar()
        {
            return ivd[87] ?? ive(87, 3030, 12);
        }

        public static string aS()
        {
            return ivd[88] ?? ive(88, 3042, 1);
        }

        /// <summary>
        /// The @ prefix lets the keyword as serve as a method name; callers write cjg.@as() to get
        /// slot 89, decoded from bytes 3043 to 3098.
        /// </summary>
        public static string @as()
        {
            return ivd[89] ?? ive(89, 3043, 56);
        }

        public static string aT()
        {
            return ivd[90] ?? ive(90, 3099, 75);
        }

        public static string at()
        {
            return ivd[91] ?? ive(91, 3174, 64);
        }

        public static string aU()
        {
            return ivd[92] ?? ive(92, 3238, 73);
        }

        public static string au()
        {
            return ivd[93] ?? ive(93, 3311, 23);
        }

        public static string aV()
        {
            return ivd[94] ?? ive(94, 3334, 17);
        }

        public static string av()
        {
            return ivd[95] ?? ive(95, 3351, 17);
        }

        public static string aW()
        {
            return ivd[96] ?? ive(96, 3368, 40);
        }

        public static string aw()
        {
            return ivd[97] ?? ive(97, 3408, 26);
        }

        public static string aX()
        {
            return ivd[98] ?? ive(98, 3434, 5);
        }

        public static string ax()
        {
            return ivd[99] ?? ive(99, 3439, 6);
        }

        public static string aY()
        {
            return ivd[100] ?? ive(100, 3445, 6);
        }

        public static string ay()
        {
            return ivd[101] ?? ive(101, 3451, 5);
        }

        /// <summary>
        /// Three bytes, 3456 to 3458. A range this short can still hold a single character if that
        /// character needs three UTF-8 bytes.
        /// </summary>
        public static string aZ()
        {
            return ivd[102] ?? ive(102, 3456, 3);
        }

        public static string az()
        {
            return ivd[103] ?? ive(103, 3459, 10);
        }

        public static string BA()
        {
            return ivd[104] ?? ive(104, 3469, 17);
        }

        /// <summary>
        /// 80 bytes from 3486, ending at 3566 where BB starts.
        /// </summary>
        public static string Ba()
        {
            return ivd[105] ?? ive(105, 3486, 80);
        }

        public static string BB()
        {
            return ivd[106] ?? ive(106, 3566, 15);
        }

        public static string Bb()
        {
            return ivd[107] ?? ive(107, 3581, 15);
        }

        public static string BC()
        {
            return ivd[108] ?? ive(108, 3596, 10);
        }

        public static string Bc()
        {
            return ivd[109] ?? ive(109, 3606, 30);
        }

        public static string BD()
        {
            return ivd[110] ?? ive(110, 3636, 17);
        }

        public static string Bd()
        {
            return ivd[111] ?? ive(111, 3653, 50);
        }

        public static string BE()
        {
            return ivd[112] ?? ive(112, 3703, 8);
        }

        public static string Be()
        {
            return ivd[113] ?? ive(113, 3711, 22);
        }

        public static string BF()
        {
            return ivd[114] ?? ive(114, 3733, 12);
        }

        public static string Bf()
        {
            return ivd[115] ?? ive(115, 3745, 17);
        }

        public static string BG()
        {
            return ivd[116] ?? ive(116, 3762, 12);
        }

        public static string Bg()
        {
            return ivd[117] ?? ive(117, 3774, 21);
        }

        public static string BH()
        {
            return ivd[118] ?? ive(118, 3795, 34);
        }

        public static string Bh()
        {
            return ivd[119] ?? ive(119, 3829, 6);
        }

        public static string BI()
        {
            return ivd[120] ?? ive(120, 3835, 22);
        }

        public static string Bi()
        {
            return ivd[121] ?? ive(121, 3857, 10);
        }

        public static string BJ()
        {
            return ivd[122] ?? ive(122, 3867, 21);
        }

        public static string Bj()
        {
            return ivd[123] ?? ive(123, 3888, 10);
        }

        public static string BK()
        {
            return ivd[124] ?? ive(124, 3898, 25);
        }

        public static string Bk()
        {
            return ivd[125] ?? ive(125, 3923, 14);
        }

        public static string BL()
        {
            return ivd[126] ?? ive(126, 3937, 10);
        }

        public static string Bl()
        {
            return ivd[127] ?? ive(127, 3947, 8);
        }

        public static string BM()
        {
            return ivd[128] ?? ive(128, 3955, 10);
        }

        public static string Bm()
        {
            return ivd[129] ?? ive(129, 3965, 19);
        }

        public static string BN()
        {
            return ivd[130] ?? ive(130, 3984, 10);
        }

        public static string Bn()
        {
            return ivd[131] ?? ive(131, 3994, 6);
        }

        /// <summary>
        /// BO and BP each take 3 bytes, at 4000 and 4032, with Bo's 29 bytes between them (4003 +
        /// 29 = 4032).
        /// </summary>
        public static string BO()
        {
            return ivd[132] ?? ive(132, 4000, 3);
        }

        public static string Bo()
        {
            return ivd[133] ?? ive(133, 4003, 29);
        }

        public static string BP()
        {
            return ivd[134] ?? ive(134, 4032, 3);
        }

        public static string Bp()
        {
            return ivd[135] ?? ive(135, 4035, 67);
        }

        public static string BQ()
        {
            return ivd[136] ?? ive(136, 4102, 15);
        }

        public static string Bq()
        {
            return ivd[137] ?? ive(137, 4117, 27);
        }

        /// <summary>
        /// 136 bytes, 4144 to 4279; Br starts at 4280.
        /// </summary>
        public static string BR()
        {
            return ivd[138] ?? ive(138, 4144, 136);
        }

        public static string Br()
        {
            return ivd[139] ?? ive(139, 4280, 6);
        }

        public static string BS()
        {
            return ivd[140] ?? ive(140, 4286, 7);
        }

        public static string Bs()
        {
            return ivd[141] ?? ive(141, 4293, 7);
        }

        public static string BT()
        {
            return ivd[142] ?? ive(142, 4300, 27);
        }

        public static string Bt()
        {
            return ivd[143] ?? ive(143, 4327, 7);
        }

        public static string BU()
        {
            return ivd[144] ?? ive(144, 4334, 7);
        }

        public static string Bu()
        {
            return ivd[145] ?? ive(145, 4341, 9);
        }

        public static string BV()
        {
            return ivd[146] ?? ive(146, 4350, 11);
        }

        public static string Bv()
        {
            return ivd[147] ?? ive(147, 4361, 7);
        }

        public static string BW()
        {
            return ivd[148] ?? ive(148, 4368, 8);
        }

        public static string Bw()
        {
            return ivd[149] ?? ive(149, 4376, 21);
        }

        /// <summary>
        /// 160 bytes from 4397 to 4556; Bx continues at 4557.
        /// </summary>
        public static string BX()
        {
            return ivd[150] ?? ive(150, 4397, 160);
        }

        public static string Bx()
        {
            return ivd[151] ?? ive(151, 4557, 6);
        }

        /// <summary>
        /// BY, BZ and Bz take 4 bytes each and By takes 5, so the run from 4563 ends at 4563 + 4 +
        /// 5 + 4 + 4 = 4580, where bA starts.
        /// </summary>
        public static string BY()
        {
            return ivd[152] ?? ive(152, 4563, 4);
        }

        public static string By()
        {
            return ivd[153] ?? ive(153, 4567, 5);
        }

        public static string BZ()
        {
            return ivd[154] ?? ive(154, 4572, 4);
        }

        public static string Bz()
        {
            return ivd[155] ?? ive(155, 4576, 4);
        }

        public static string bA()
        {
            return ivd[156] ?? ive(156, 4580, 10);
        }

        public static string ba()
        {
            return ivd[157] ?? ive(157, 4590, 7);
        }

        public static string bB()
        {
            return ivd[158] ?? ive(158, 4597, 5);
        }

        public static string bb()
        {
            return ivd[159] ?? ive(159, 4602, 7);
        }

        public static string bC()
        {
            return ivd[160] ?? ive(160, 4609, 7);
        }

        public static string bc()
        {
            return ivd[161] ?? ive(161, 4616, 9);
        }

        public static string bD()
        {
            return ivd[162] ?? ive(162, 4625, 6);
        }

        public static string bd()
        {
            return ivd[163] ?? ive(163, 4631, 5);
        }

        /// <summary>
        /// bE and be are one byte each, at 4636 and 4637, filling slots 164 and 165.
        /// </summary>
        public static string bE()
        {
            return ivd[164] ?? ive(164, 4636, 1);
        }

        public static string be()
        {
            return ivd[165] ?? ive(165, 4637, 1);
        }

        public static string bF()
        {
            return ivd[166] ?? ive(166, 4638, 4);
        }

        public static string bf()
        {
            return ivd[167] ?? ive(167, 4642, 4);
        }

        public static string bG()
        {
            return ivd[168] ?? ive(168, 4646, 25);
        }

        public static string bg()
        {
            return ivd[169] ?? ive(169, 4671, 11);
        }

        public static string bH()
        {
            return ivd[170] ?? ive(170, 4682, 35);
        }

        public static string bh()
        {
            return ivd[171] ?? ive(171, 4717, 25);
        }

        public static string bI()
        {
            return ivd[172] ?? ive(172, 4742, 14);
        }

        public static string bi()
        {
            return ivd[173] ?? ive(173, 4756, 37);
        }

        public static string bJ()
        {
            return ivd[174] ?? ive(174, 4793, 61);
        }

        public static string bj()
        {
            return ivd[175] ?? ive(175, 4854, 33);
        }

        public static string bK()
        {
            return ivd[176] ?? ive(176, 4887, 46);
        }

        public static string bk()
        {
            return ivd[177] ?? ive(177, 4933, 33);
        }

        public static string bL()
        {
            return ivd[178] ?? ive(178, 4966, 46);
        }

        public static string bl()
        {
            return ivd[179] ?? ive(179, 5012, 35);
        }

        /// <summary>
        /// 230 bytes from 5047 to 5276, the largest range so far; bm starts at 5277.
        /// </summary>
        public static string bM()
        {
            return ivd[180] ?? ive(180, 5047, 230);
        }

        public static string bm()
        {
            return ivd[181] ?? ive(181, 5277, 28);
        }

        /// <summary>
        /// bN, bn and bO take 112, 114 and 114 bytes, so 5305 + 112 = 5417, 5417 + 114 = 5531 and
        /// 5531 + 114 = 5645, where bo begins.
        /// </summary>
        public static string bN()
        {
            return ivd[182] ?? ive(182, 5305, 112);
        }

        public static string bn()
        {
            return ivd[183] ?? ive(183, 5417, 114);
        }

        public static string bO()
        {
            return ivd[184] ?? ive(184, 5531, 114);
        }

        public static string bo()
        {
            return ivd[185] ?? ive(185, 5645, 73);
        }

        public static string bP()
        {
            return ivd[186] ?? ive(186, 5718, 42);
        }

        public static string bp()
        {
            return ivd[187] ?? ive(187, 5760, 57);
        }

        /// <summary>
        /// 182 bytes ending at 5999; the next three ranges are 2, 1 and 3 bytes long, reaching
        /// 6005.
        /// </summary>
        public static string bQ()
        {
            return ivd[188] ?? ive(188, 5817, 182);
        }

        public static string bq()
        {
            return ivd[189] ?? ive(189, 5999, 2);
        }

        public static string bR()
        {
            return ivd[190] ?? ive(190, 6001, 1);
        }

        public static string br()
        {
            return ivd[191] ?? ive(191, 6002, 3);
        }

        public static string bS()
        {
            return ivd[192] ?? ive(192, 6005, 14);
        }

        public static string bs()
        {
            return ivd[193] ?? ive(193, 6019, 46);
        }

        public static string bT()
        {
            return ivd[194] ?? ive(194, 6065, 48);
        }

        /// <summary>
        /// bt, bU and bu are single bytes at 6113, 6114 and 6115, so bV starts at 6116.
        /// </summary>
        public static string bt()
        {
            return ivd[195] ?? ive(195, 6113, 1);
        }

        public static string bU()
        {
            return ivd[196] ?? ive(196, 6114, 1);
        }

        public static string bu()
        {
            return ivd[197] ?? ive(197, 6115, 1);
        }

        public static string bV()
        {
            return ivd[198] ?? ive(198, 6116, 4);
        }

        public static string bv()
        {
            return ivd[199] ?? ive(199, 6120, 15);
        }

        public static string bW()
        {
            return ivd[200] ?? ive(200, 6135, 10);
        }

        public static string bw()
        {
            return ivd[201] ?? ive(201, 6145, 2);
        }

        public static string bX()
        {
            return ivd[202] ?? ive(202, 6147, 17);
        }

        public static string bx()
        {
            return ivd[203] ?? ive(203, 6164, 11);
        }

        public static string bY()
        {
            return ivd[204] ?? ive(204, 6175, 24);
        }

        public static string by()
        {
            return ivd[205] ?? ive(205, 6199, 20);
        }

        public static string bZ()
        {
            return ivd[206] ?? ive(206, 6219, 37);
        }

        /// <summary>
        /// bz through CD form a run of eight one-byte ranges, 6256 to 6263, one slot each from 207
        /// to 214.
        /// </summary>
        public static string bz()
        {
            return ivd[207] ?? ive(207, 6256, 1);
        }

        public static string CA()
        {
            return ivd[208] ?? ive(208, 6257, 1);
        }

        public static string Ca()
        {
            return ivd[209] ?? ive(209, 6258, 1);
        }

        public static string CB()
        {
            return ivd[210] ?? ive(210, 6259, 1);
        }

        public static string Cb()
        {
            return ivd[211] ?? ive(211, 6260, 1);
        }

        public static string CC()
        {
            return ivd[212] ?? ive(212, 6261, 1);
        }

        public static string Cc()
        {
            return ivd[213] ?? ive(213, 6262, 1);
        }

        public static string CD()
        {
            return ivd[214] ?? ive(214, 6263, 1);
        }

        /// <summary>
        /// Cd through Ck are fifteen two-byte ranges starting at 6264 and stepping by 2, so the
        /// last, Ck, starts at 6264 + 14 × 2 = 6292.
        /// </summary>
        public static string Cd()
        {
            return ivd[215] ?? ive(215, 6264, 2);
        }

        public static string CE()
        {
            return ivd[216] ?? ive(216, 6266, 2);
        }

        public static string Ce()
        {
            return ivd[217] ?? ive(217, 6268, 2);
        }

        public static string CF()
        {
            return ivd[218] ?? ive(218, 6270, 2);
        }

        public static string Cf()
        {
            return ivd[219] ?? ive(219, 6272, 2);
        }

        public static string CG()
        {
            return ivd[220] ?? ive(220, 6274, 2);
        }

        public static string Cg()
        {
            return ivd[221] ?? ive(221, 6276, 2);
        }

        public static string CH()
        {
            return ivd[222] ?? ive(222, 6278, 2);
        }

        public static string Ch()
        {
            return ivd[223] ?? ive(223, 6280, 2);
        }

        public static string CI()
        {
            return ivd[224] ?? ive(224, 6282, 2);
        }

        public static string Ci()
        {
            return ivd[225] ?? ive(225, 6284, 2);
        }

        public static string CJ()
        {
            return ivd[226] ?? ive(226, 6286, 2);
        }

        public static string Cj()
        {
            return ivd[227] ?? ive(227, 6288, 2);
        }

        public static string CK()
        {
            return ivd[228] ?? ive(228, 6290, 2);
        }

        public static string Ck()
        {
            return ivd[229] ?? ive(229, 6292, 2);
        }

        /// <summary>
        /// Starts at 6294, right after Ck's two bytes at 6292 and 6293, and takes 28 bytes.
        /// </summary>
        public static string CL()
        {
            return ivd[230] ?? ive(230, 6294, 28);
        }

        public static string Cl()
        {
            return ivd[231] ?? ive(231, 6322, 7);
        }

        public static string CM()
        {
            return ivd[232] ?? ive(232, 6329, 5);
        }

        public static string Cm()
        {
            return ivd[233] ?? ive(233, 6334, 14);
        }

        public static string CN()
        {
            return ivd[234] ?? ive(234, 6348, 10);
        }

        public static string Cn()
        {
            return ivd[235] ?? ive(235, 6358, 11);
        }

        public static string CO()
        {
            return ivd[236] ?? ive(236, 6369, 6);
        }

        public static string Co()
        {
            return ivd[237] ?? ive(237, 6375, 28);
        }

        public static string CP()
        {
            return ivd[238] ?? ive(238, 6403, 15);
        }

        /// <summary>
        /// One byte at 6418, followed by a 2-byte range at 6419 and a 4-byte range at 6421.
        /// </summary>
        public static string Cp()
        {
            return ivd[239] ?? ive(239, 6418, 1);
        }

        public static string CQ()
        {
            return ivd[240] ?? ive(240, 6419, 2);
        }

        public static string Cq()
        {
            return ivd[241] ?? ive(241, 6421, 4);
        }

        public static string CR()
        {
            return ivd[242] ?? ive(242, 6425, 8);
        }

        /// <summary>
        /// Single byte at 6433, between CR's 8 bytes (6425 + 8 = 6433) and CS's 5 bytes at 6434.
        /// </summary>
        public static string Cr()
        {
            return ivd[243] ?? ive(243, 6433, 1);
        }

        public static string CS()
        {
            return ivd[244] ?? ive(244, 6434, 5);
        }

        public static string Cs()
        {
            return ivd[245] ?? ive(245, 6439, 9);
        }

        public static string CT()
        {
            return ivd[246] ?? ive(246, 6448, 7);
        }

        public static string Ct()
        {
            return ivd[247] ?? ive(247, 6455, 9);
        }

        public static string CU()
        {
            return ivd[248] ?? ive(248, 6464, 2);
        }

        public static string Cu()
        {
            return ivd[249] ?? ive(249, 6466, 19);
        }

        public static string CV()
        {
            return ivd[250] ?? ive(250, 6485, 15);
        }

        public static string Cv()
        {
            return ivd[251] ?? ive(251, 6500, 16);
        }

        public static string CW()
        {
            return ivd[252] ?? ive(252, 6516, 24);
        }

        /// <summary>
        /// 109 bytes from 6540, ending at 6649 where CX starts.
        /// </summary>
        public static string Cw()
        {
            return ivd[253] ?? ive(253, 6540, 109);
        }

        public static string CX()
        {
            return ivd[254] ?? ive(254, 6649, 38);
        }

        public static string Cx()
        {
            return ivd[255] ?? ive(255, 6687, 87);
        }

        public static string CY()
        {
            return ivd[256] ?? ive(256, 6774, 5);
        }

        /// <summary>
        /// One byte at 6779, after CY's 5 bytes from 6774.
        /// </summary>
        public static string Cy()
        {
            return ivd[257] ?? ive(257, 6779, 1);
        }

        public static string CZ()
        {
            return ivd[258] ?? ive(258, 6780, 14);
        }

        public static string Cz()
        {
            return ivd[259] ?? ive(259, 6794, 16);
        }

        public static string cA()
        {
            return ivd[260] ?? ive(260, 6810, 10);
        }

        public static string ca()
        {
            return ivd[261] ?? ive(261, 6820, 6);
        }

        public static string cB()
        {
            return ivd[262] ?? ive(262, 6826, 10);
        }

        public static string cb()
        {
            return ivd[263] ?? ive(263, 6836, 12);
        }

        public static string cC()
        {
            return ivd[264] ?? ive(264, 6848, 6);
        }

        public static string cc()
        {
            return ivd[265] ?? ive(265, 6854, 8);
        }

        public static string cD()
        {
            return ivd[266] ?? ive(266, 6862, 6);
        }

        public static string cd()
        {
            return ivd[267] ?? ive(267, 6868, 4);
        }

        public static string cE()
        {
            return ivd[268] ?? ive(268, 6872, 8);
        }

        public static string ce()
        {
            return ivd[269] ?? ive(269, 6880, 10);
        }

        public static string cF()
        {
            return ivd[270] ?? ive(270, 6890, 17);
        }

        public static string cf()
        {
            return ivd[271] ?? ive(271, 6907, 35);
        }

        public static string cG()
        {
            return ivd[272] ?? ive(272, 6942, 14);
        }

        public static string cg()
        {
            return ivd[273] ?? ive(273, 6956, 20);
        }

        public static string cH()
        {
            return ivd[274] ?? ive(274, 6976, 23);
        }

        /// <summary>
        /// Two bytes, 6999 and 7000; cI begins at 7001.
        /// </summary>
        public static string ch()
        {
            return ivd[275] ?? ive(275, 6999, 2);
        }

        public static string cI()
        {
            return ivd[276] ?? ive(276, 7001, 44);
        }

        public static string ci()
        {
            return ivd[277] ?? ive(277, 7045, 9);
        }

        public static string cJ()
        {
            return ivd[278] ?? ive(278, 7054, 6);
        }

        public static string cj()
        {
            return ivd[279] ?? ive(279, 7060, 9);
        }

        public static string cK()
        {
            return ivd[280] ?? ive(280, 7069, 8);
        }

        public static string ck()
        {
            return ivd[281] ?? ive(281, 7077, 9);
        }

        public static string cL()
        {
            return ivd[282] ?? ive(282, 7086, 9);
        }

        public static string cl()
        {
            return ivd[283] ?? ive(283, 7095, 12);
        }

        public static string cM()
        {
            return ivd[284] ?? ive(284, 7107, 9);
        }

        public static string cm()
        {
            return ivd[285] ?? ive(285, 7116, 11);
        }

        public static string cN()
        {
            return ivd[286] ?? ive(286, 7127, 13);
        }

        public static string cn()
        {
            return ivd[287] ?? ive(287, 7140, 4);
        }

        public static string cO()
        {
            return ivd[288] ?? ive(288, 7144, 24);
        }

        public static string co()
        {
            return ivd[289] ?? ive(289, 7168, 23);
        }

        public static string cP()
        {
            return ivd[290] ?? ive(290, 7191, 25);
        }

        public static string cp()
        {
            return ivd[291] ?? ive(291, 7216, 4);
        }

        public static string cQ()
        {
            return ivd[292] ?? ive(292, 7220, 7);
        }

        public static string cq()
        {
            return ivd[293] ?? ive(293, 7227, 23);
        }

        public static string cR()
        {
            return ivd[294] ?? ive(294, 7250, 20);
        }

        public static string cr()
        {
            return ivd[295] ?? ive(295, 7270, 44);
        }

        public static string cS()
        {
            return ivd[296] ?? ive(296, 7314, 23);
        }

        public static string cs()
        {
            return ivd[297] ?? ive(297, 7337, 19);
        }

        public static string cT()
        {
            return ivd[298] ?? ive(298, 7356, 10);
        }

        public static string ct()
        {
            return ivd[299] ?? ive(299, 7366, 21);
        }

        public static string cU()
        {
            return ivd[300] ?? ive(300, 7387, 8);
        }

        public static string cu()
        {
            return ivd[301] ?? ive(301, 7395, 7);
        }

        public static string cV()
        {
            return ivd[302] ?? ive(302, 7402, 7);
        }

        public static string cv()
        {
            return ivd[303] ?? ive(303, 7409, 8);
        }

        /// <summary>
        /// 159 bytes from 7417 to 7575, the longest range in this stretch.
        /// </summary>
        public static string cW()
        {
            return ivd[304] ?? ive(304, 7417, 159);
        }

        public static string cw()
        {
            return ivd[305] ?? ive(305, 7576, 8);
        }

        public static string cX()
        {
            return ivd[306] ?? ive(306, 7584, 3);
        }

        public static string cx()
        {
            return ivd[307] ?? ive(307, 7587, 7);
        }

        public static string cY()
        {
            return ivd[308] ?? ive(308, 7594, 7);
        }

        public static string cy()
        {
            return ivd[309] ?? ive(309, 7601, 36);
        }

        /// <summary>
        /// cZ, cz, DA and DB take 179, 51, 186 and 167 bytes, running from 7637 to 8227 in one
        /// unbroken stretch.
        /// </summary>
        public static string cZ()
        {
            return ivd[310] ?? ive(310, 7637, 179);
        }

        public static string cz()
        {
            return ivd[311] ?? ive(311, 7816, 51);
        }

        public static string DA()
        {
            return ivd[312] ?? ive(312, 7867, 186);
        }

        public static string Da()
        {
            return ivd[313] ?? ive(313, 8053, 8);
        }

        public static string DB()
        {
            return ivd[314] ?? ive(314, 8061, 167);
        }

        public static string Db()
        {
            return ivd[315] ?? ive(315, 8228, 104);
        }

        public static string DC()
        {
            return ivd[316] ?? ive(316, 8332, 7);
        }

        public static string Dc()
        {
            return ivd[317] ?? ive(317, 8339, 10);
        }

        public static string DD()
        {
            return ivd[318] ?? ive(318, 8349, 8);
        }

        /// <summary>
        /// The longest range, 927 bytes from 8357 to 9283, so this slot holds the largest string
        /// once filled; DE starts at 8357 + 927 = 9284.
        /// </summary>
        public static string Dd()
        {
            return ivd[319] ?? ive(319, 8357, 927);
        }

        public static string DE()
        {
            return ivd[320] ?? ive(320, 9284, 52);
        }

        public static string De()
        {
            return ivd[321] ?? ive(321, 9336, 46);
        }

        public static string DF()
        {
            return ivd[322] ?? ive(322, 9382, 39);
        }

        public static string Df()
        {
            return ivd[323] ?? ive(323, 9421, 45);
        }

        public static string DG()
        {
            return ivd[324] ?? ive(324, 9466, 87);
        }

        /// <summary>
        /// 168 bytes from 9553; DH's 19 bytes follow at 9721.
        /// </summary>
        public static string Dg()
        {
            return ivd[325] ?? ive(325, 9553, 168);
        }

        public static string DH()
        {
            return ivd[326] ?? ive(326, 9721, 19);
        }

        /// <summary>
        /// 156 bytes from 9740 to 9895.
        /// </summary>
        public static string Dh()
        {
            return ivd[327] ?? ive(327, 9740, 156);
        }

        public static string DI()
        {
            return ivd[328] ?? ive(328, 9896, 45);
        }

        public static string Di()
        {
            return ivd[329] ?? ive(329, 9941, 42);
        }

        /// <summary>
        /// 151 bytes from 9983, ending at 10134 where Dj starts.
        /// </summary>
        public static string DJ()
        {
            return ivd[330] ?? ive(330, 9983, 151);
        }

        public static string Dj()
        {
            return ivd[331] ?? ive(331, 10134, 89);
        }

        /// <summary>
        /// 213 bytes from 10223 to 10435, second only to Dd in length.
        /// </summary>
        public static string DK()
        {
            return ivd[332] ?? ive(332, 10223, 213);
        }

        public static string Dk()
        {
            return ivd[333] ?? ive(333, 10436, 30);
        }

        public static string DL()
        {
            return ivd[334] ?? ive(334, 10466, 45);
        }

        public static string Dl()
        {
            return ivd[335] ?? ive(335, 10511, 21);
        }

        public static string DM()
        {
            return ivd[336] ?? ive(336, 10532, 68);
        }

        public static string Dm()
        {
            return ivd[337] ?? ive(337, 10600, 46);
        }

        public static string DN()
        {
            return ivd[338] ?? ive(338, 10646, 43);
        }

        public static string Dn()
        {
            return ivd[339] ?? ive(339, 10689, 28);
        }

        public static string DO()
        {
            return ivd[340] ?? ive(340, 10717, 8);
        }

        public static string Do()
        {
            return ivd[341] ?? ive(341, 10725, 6);
        }

        public static string DP()
        {
            return ivd[342] ?? ive(342, 10731, 74);
        }

        public static string Dp()
        {
            return ivd[343] ?? ive(343, 10805, 7);
        }

        public static string DQ()
        {
            return ivd[344] ?? ive(344, 10812, 17);
        }

        public static string Dq()
        {
            return ivd[345] ?? ive(345, 10829, 20);
        }

        public static string DR()
        {
            return ivd[346] ?? ive(346, 10849, 29);
        }

        public static string Dr()
        {
            return ivd[347] ?? ive(347, 10878, 28);
        }

        public static string DS()
        {
            return ivd[348] ?? ive(348, 10906, 4);
        }

        public static string Ds()
        {
            return ivd[349] ?? ive(349, 10910, 12);
        }

        public static string DT()
        {
            return ivd[350] ?? ive(350, 10922, 3);
        }

        public static string Dt()
        {
            return ivd[351] ?? ive(351, 10925, 17);
        }

        public static string DU()
        {
            return ivd[352] ?? ive(352, 10942, 49);
        }

        /// <summary>
        /// 145 bytes from 10991; DV starts at 11136.
        /// </summary>
        public static string Du()
        {
            return ivd[353] ?? ive(353, 10991, 145);
        }

        public static string DV()
        {
            return ivd[354] ?? ive(354, 11136, 6);
        }

        public static string Dv()
        {
            return ivd[355] ?? ive(355, 11142, 35);
        }

        public static string DW()
        {
            return ivd[356] ?? ive(356, 11177, 5);
        }

        public static string Dw()
        {
            return ivd[357] ?? ive(357, 11182, 69);
        }

        public static string DX()
        {
            return ivd[358] ?? ive(358, 11251, 7);
        }

        public static string Dx()
        {
            return ivd[359] ?? ive(359, 11258, 7);
        }

        /// <summary>
        /// DY and Dy take 98 and 93 bytes: 11265 + 98 = 11363 and 11363 + 93 = 11456.
        /// </summary>
        public static string DY()
        {
            return ivd[360] ?? ive(360, 11265, 98);
        }

        public static string Dy()
        {
            return ivd[361] ?? ive(361, 11363, 93);
        }

        public static string DZ()
        {
            return ivd[362] ?? ive(362, 11456, 10);
        }

        /// <summary>
        /// Last slot, 363, and last range: 11466 + 7 = 11473, the smallest ivc length for which
        /// every accessor succeeds. A new accessor would take slot 364, which needs a larger ivd,
        /// and would start at offset 11473.
        /// </summary>
        public static string Dz()
        {
            return ivd[363] ?? ive(363, 11466, 7);
        }
    }
}
