namespace Strings
{
    public static class StringTable
    {
        public static string GetCachedString0() { return "\nSelect an assembly: "; }
        public static string GetCachedString1() { return "\nThe object is not an assembly."; }
        public static string GetCachedString2() { return "\nSelect a corridor: "; }
        public static string GetCachedString3() { return "\nThe object is not a corridor."; }
        public static string GetCachedString4() { return "\nSelect a surface: "; }
        public static string GetCachedString5() { return "\nThe object is not a surface."; }
        public static string GetCachedString6() { return "\nPick the point where the section is drawn: "; }
        public static string GetCachedString7() { return "K{0}+{1}"; }
        public static string GetCachedString8() { return "000.000"; }
        public static string GetCachedString9() { return "F60AE3DA-0373-4d24-82D2-B2646517ABCB"; }
        public static string GetCachedString10() { return "Label Font Size"; }
        public static string GetCachedString11() { return "066DA588-80ED-45D9-81D6-ACD0B8EABAAD"; }
        public static string GetCachedString12() { return "Label Offset Y"; }
        public static string GetCachedString13() { return "Station of the code label section"; }
        public static string GetCachedString14() { return "\nEnter the station: "; }
        public static string GetCachedString15() { return "5B8E2C4A-9D1F-4E73-A6B0-3C7D18F2E945"; }
        public static string GetCachedString16() { return "Label Offset X"; }
    }
}
