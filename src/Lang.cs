/*
 * Defines the two UI languages, English and Traditional Chinese, that MainForm toggles.
 */
namespace MidiApiModeSwitcher
{
    internal enum Lang
    {
        En,
        ZhHant
    }
}
