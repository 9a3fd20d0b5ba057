/*
 * Keeps the command-line prompts and messages, the station text formats, and the GUIDs and names
 * of the palette properties in one place, each as a method returning a fixed string.
 */
namespace Strings
{
    public static class StringTable
    {
        /// <summary>
        /// Prompts and messages begin with a newline so they start on a fresh command line.
        /// </summary>
        public static string GetAssemblyPrompt() { return "\nSelect an assembly: "; }
        public static string GetAssemblyRejectMessage() { return "\nThe object is not an assembly."; }
        public static string GetCorridorPrompt() { return "\nSelect a corridor: "; }
        public static string GetCorridorRejectMessage() { return "\nThe object is not a corridor."; }
        public static string GetSurfacePrompt() { return "\nSelect a surface: "; }
        public static string GetSurfaceRejectMessage() { return "\nThe object is not a surface."; }
        public static string GetSectionPointPrompt() { return "\nPick the point where the section is drawn: "; }
        /// <summary>
        /// {0} and {1} take the kilometre and metre parts; with the metres format below, the tests
        /// expect station 40 to read K0+040.000.
        /// </summary>
        public static string GetStationFormat() { return "K{0}+{1}"; }
        public static string GetMetresFormat() { return "000.000"; }
        public static string GetFontSizePropertyGuid() { return "F60AE3DA-0373-4d24-82D2-B2646517ABCB"; }
        public static string GetFontSizePropertyName() { return "Label Font Size"; }
        public static string GetOffsetYPropertyGuid() { return "066DA588-80ED-45D9-81D6-ACD0B8EABAAD"; }
        public static string GetOffsetYPropertyName() { return "Label Offset Y"; }
        public static string GetSectionStationDescription() { return "Station of the code label section"; }
        public static string GetStationPrompt() { return "\nEnter the station: "; }
        /// <summary>
        /// Must equal the GuidAttribute on LabelOffsetXProperty.
        /// </summary>
        public static string GetOffsetXPropertyGuid() { return "5B8E2C4A-9D1F-4E73-A6B0-3C7D18F2E945"; }
        /// <summary>
        /// Display names are the keys the tests use to find each property.
        /// </summary>
        public static string GetOffsetXPropertyName() { return "Label Offset X"; }
    }
}
