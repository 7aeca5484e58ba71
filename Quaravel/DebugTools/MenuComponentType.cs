/*
 * Names the kinds of debug menu component, numbered explicitly from 0 to 7.
 */
namespace Quaravel.DebugTools
{
    internal enum MenuComponentType
    {
        Background = 0,
        Button = 1,
        Footer = 2,
        Header = 3,
        Image = 4,
        Information = 5,
        Subtitle = 6,
        Unknown = 7
    }
}
