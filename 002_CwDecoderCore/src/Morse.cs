/*
 * The ITU Morse code table shared by the decoder, the corrector and the keyers. Codes are unique,
 * so the table can be reversed. The prosigns AR and BT appear as '+' and '='.
 */
namespace CwDecoder.Core;

/// <summary>Kod Morse'a: znak → kropki i kreski.</summary>
public static class Morse
{
    public static readonly IReadOnlyDictionary<char, string> Table = new Dictionary<char, string>
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['F'] = "..-.",
        ['G'] = "--.", ['H'] = "....", ['I'] = "..", ['J'] = ".---", ['K'] = "-.-", ['L'] = ".-..",
        ['M'] = "--", ['N'] = "-.", ['O'] = "---", ['P'] = ".--.", ['Q'] = "--.-", ['R'] = ".-.",
        ['S'] = "...", ['T'] = "-", ['U'] = "..-", ['V'] = "...-", ['W'] = ".--", ['X'] = "-..-",
        ['Y'] = "-.--", ['Z'] = "--..",
        ['0'] = "-----", ['1'] = ".----", ['2'] = "..---", ['3'] = "...--", ['4'] = "....-",
        ['5'] = ".....", ['6'] = "-....", ['7'] = "--...", ['8'] = "---..", ['9'] = "----.",
        ['/'] = "-..-.", ['?'] = "..--..", ['='] = "-...-", ['+'] = ".-.-.", ['.'] = ".-.-.-",
        [','] = "--..--", ['-'] = "-....-",
    };
}
