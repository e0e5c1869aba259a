/*
 * Adds more text accessors to the partial Strings class as parameterless static methods, each
 * returning a string literal identical to its own name. Unlike the const fields in other Strings
 * parts, these are reached through a call, so they cannot serve as switch case labels, attribute
 * arguments or default parameter values. The methods share no state, so they can be called in any
 * order and from any thread, and every call returns the same interned instance, never null or
 * empty.
 */
namespace talrorix
{
    // Placeholder part of the hidden Strings table of MainWindow.LawsStart.cs (the laws pilot dialog,
    // its password, the laws frame key, the branch keys, titles, descriptions and plan phrases, the
    // seed cache keys): the real values are not shipped with this source, so each accessor returns
    // its own name. The pilot password is one of them, and the dialog caps its input below that
    // name's length, so the pilot gate stays shut. LastBranchFirstPlanPhrase is the first plan
    // phrase of the last branch, whose key, title and other phrases are hidden too, so it is held
    // here the same way.
    internal static partial class Strings
    {
        /// <summary>
        /// This is the one accessor with a worded name; it comes first because uppercase L precedes
        /// X in ordinal order, and the whole list keeps that ordinal order.
        /// </summary>
        public static string LastBranchFirstPlanPhrase() { return "LastBranchFirstPlanPhrase"; }
        /// <summary>
        /// Every X accessor is named X plus 32 hexadecimal digits, so each literal is 33 characters
        /// long, and a caller comparing input against one of them must accept at least 33
        /// characters to get a match.
        /// </summary>
        public static string X04fc9239fbf3976ebb1469c9211b1aa6() { return "X04fc9239fbf3976ebb1469c9211b1aa6"; }
        public static string X06acfc32521630a112f018583845f516() { return "X06acfc32521630a112f018583845f516"; }
        public static string X181badbedac297cb3f5baf2b57e72e08() { return "X181badbedac297cb3f5baf2b57e72e08"; }
        public static string X1cca8f40ed066967fc80f98e60cfcb91() { return "X1cca8f40ed066967fc80f98e60cfcb91"; }
        public static string X1e2be25c396e8351116d38aed6b0632f() { return "X1e2be25c396e8351116d38aed6b0632f"; }
        public static string X25d47d58f7bf680222767f7e309dd711() { return "X25d47d58f7bf680222767f7e309dd711"; }
        public static string X2cda44995e2cb57256f756f9c5d197d1() { return "X2cda44995e2cb57256f756f9c5d197d1"; }
        public static string X2dac0171560fff3daf1c47668e7c3d9b() { return "X2dac0171560fff3daf1c47668e7c3d9b"; }
        public static string X35f0c8a67a84482a65af336ab8c2d02f() { return "X35f0c8a67a84482a65af336ab8c2d02f"; }
        public static string X41de117373be3374a02f1bc87ed9e066() { return "X41de117373be3374a02f1bc87ed9e066"; }
        public static string X449bf5dbe844baa6b4fa343bde6560d2() { return "X449bf5dbe844baa6b4fa343bde6560d2"; }
        public static string X44a6a1c08ae93081748acbc09507645f() { return "X44a6a1c08ae93081748acbc09507645f"; }
        public static string X473279e3d46c084023ae31cbbac1a015() { return "X473279e3d46c084023ae31cbbac1a015"; }
        public static string X482f17e9c9904c52e74193b5509cc222() { return "X482f17e9c9904c52e74193b5509cc222"; }
        public static string X4cbc505fd00601d582f487f62023606f() { return "X4cbc505fd00601d582f487f62023606f"; }
        public static string X4fe6b5172cfec422177b7254cdcc7af2() { return "X4fe6b5172cfec422177b7254cdcc7af2"; }
        public static string X52393217f96763ce319e0e9892e55126() { return "X52393217f96763ce319e0e9892e55126"; }
        /// <summary>
        /// This name follows the one above because the digit 9 sorts before the letter c in ordinal
        /// order, so a new accessor keeps its place in the list by that same rule.
        /// </summary>
        public static string X523c696473c2b2f17eca77401eb065fc() { return "X523c696473c2b2f17eca77401eb065fc"; }
        public static string X54106e2994e8c84c22480271010ead11() { return "X54106e2994e8c84c22480271010ead11"; }
        public static string X5a906c8db3341e05144f59455d598ce9() { return "X5a906c8db3341e05144f59455d598ce9"; }
        public static string X658b72159ee08097d25df757dfde8620() { return "X658b72159ee08097d25df757dfde8620"; }
        public static string X6b7a07fb61409d5641687b324cf8e6f7() { return "X6b7a07fb61409d5641687b324cf8e6f7"; }
        public static string X762af66b4388d6e479a353c92a21412e() { return "X762af66b4388d6e479a353c92a21412e"; }
        public static string X791847efd0ae8697661dcbb9dd28df10() { return "X791847efd0ae8697661dcbb9dd28df10"; }
        /// <summary>
        /// All parts of Strings compile into one class, so a const or accessor of the same name
        /// added in another part fails to compile rather than shadowing one of these.
        /// </summary>
        public static string X7b26fc18012a698670922a27cc56d175() { return "X7b26fc18012a698670922a27cc56d175"; }
        public static string X7cb074767e834d269c333f21ea8b33f4() { return "X7cb074767e834d269c333f21ea8b33f4"; }
        public static string X7d03505dd86a2bf0ffac18dede888f4f() { return "X7d03505dd86a2bf0ffac18dede888f4f"; }
        public static string X82654d9a94e711f186b70fee51f41eff() { return "X82654d9a94e711f186b70fee51f41eff"; }
        public static string X8556c674e76bcb08e9aa9fafb463f051() { return "X8556c674e76bcb08e9aa9fafb463f051"; }
        public static string X8889d60fe38f793c9a4b75465a202622() { return "X8889d60fe38f793c9a4b75465a202622"; }
        public static string X8df9c039cceb650fc20446ba967bc11d() { return "X8df9c039cceb650fc20446ba967bc11d"; }
        public static string X964a1178859a505fbccb88c720d8299a() { return "X964a1178859a505fbccb88c720d8299a"; }
        public static string X967d3efec37874412b40692d898a6212() { return "X967d3efec37874412b40692d898a6212"; }
        public static string X9a2edd99c7352c8c1cbff1ed00c3125a() { return "X9a2edd99c7352c8c1cbff1ed00c3125a"; }
        public static string Xab25a195e6e9263a4e92e2b07be67ffd() { return "Xab25a195e6e9263a4e92e2b07be67ffd"; }
        public static string Xac5fab04804dd6cf8178b595948647bd() { return "Xac5fab04804dd6cf8178b595948647bd"; }
        public static string Xae217f5464635d232233bf8740a14286() { return "Xae217f5464635d232233bf8740a14286"; }
        public static string Xbdfc166181cbaa4e7c31e7fa8aee8ef5() { return "Xbdfc166181cbaa4e7c31e7fa8aee8ef5"; }
        public static string Xc73cbc7e2da9c4a9397fb12979d48f4b() { return "Xc73cbc7e2da9c4a9397fb12979d48f4b"; }
        public static string Xd0f81d1dab3f1df798f90a55a7e435b6() { return "Xd0f81d1dab3f1df798f90a55a7e435b6"; }
        public static string Xd8968f9e90a2273caeea7731e22f559b() { return "Xd8968f9e90a2273caeea7731e22f559b"; }
        public static string Xddd0af39b01fd2eb033e8de48f61b3cb() { return "Xddd0af39b01fd2eb033e8de48f61b3cb"; }
        public static string Xde9697fe7ed04e8155e94eafa1fc3d36() { return "Xde9697fe7ed04e8155e94eafa1fc3d36"; }
        public static string Xe12258a403a88fcc30559fac248aa344() { return "Xe12258a403a88fcc30559fac248aa344"; }
        public static string Xe596594fef6985b2209e0895666ba465() { return "Xe596594fef6985b2209e0895666ba465"; }
        public static string Xe9f0956e10937b3e45ec3338c1e81b02() { return "Xe9f0956e10937b3e45ec3338c1e81b02"; }
        public static string Xec6010b9c6ff87d0db2461db472a4ac7() { return "Xec6010b9c6ff87d0db2461db472a4ac7"; }
        public static string Xf05219ec19da4c8c8ce886a6769bb50d() { return "Xf05219ec19da4c8c8ce886a6769bb50d"; }
        public static string Xf9431c9a3cc25e970377e904bf5f718a() { return "Xf9431c9a3cc25e970377e904bf5f718a"; }
        /// <summary>
        /// Like the rest, it has no parameters and no branches, so its result never varies between
        /// calls or runs.
        /// </summary>
        public static string Xf95b58698ba14ba73e493f680fa184da() { return "Xf95b58698ba14ba73e493f680fa184da"; }
    }
}
