/*
 * Defines named integer result codes: zero for Ok, and the rest grouped in numeric bands (2–5,
 * 10–15, 20–21, 30–34, 70).
 */
namespace Jalvovio.ShopService {
    /// <summary>
    /// Every value is a distinct compile-time constant, so it is inlined wherever it is used.
    /// </summary>
    internal static class Exit {
        public const int Ok = 0;
        public const int Usage = 2;
        public const int NotAdmin = 5;
        public const int BadApp = 10;
        public const int Already = 11;
        public const int DataThere = 12;
        public const int NoHandOver = 13;
        public const int NotInstalled = 14;
        public const int NotSafe = 15;
        public const int ScFailed = 20;
        public const int CopyFailed = 21;
        public const int NotStopped = 30;
        public const int NoHandBack = 31;
        public const int DataBack = 32;
        public const int HandBackWaiting = 33;
        public const int DbRunning = 34;
        public const int Other = 70;
    }
}
