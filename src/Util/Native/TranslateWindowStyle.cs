using System.Diagnostics;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Maps ProcessWindowStyle to the show command a shortcut stores.
    /// </summary>
    public static class TranslateWindowStyle
    {
        private const int SwShowNormal = 1;
        private const int SwShowMaximized = 3;
        private const int SwShowMinNoActive = 7;

        /// <summary>
        /// Shortcuts accept only 1 (normal), 3 (maximized) and 7 (minimized), so Hidden, which
        /// a shortcut cannot express, gives 7, the least visible of them.
        /// </summary>
        public static int ToInt(ProcessWindowStyle windowStyle)
        {
            switch (windowStyle)
            {
                case ProcessWindowStyle.Maximized:
                    return SwShowMaximized;
                case ProcessWindowStyle.Minimized:
                case ProcessWindowStyle.Hidden:
                    return SwShowMinNoActive;
                default:
                    return SwShowNormal;
            }
        }
    }
}
