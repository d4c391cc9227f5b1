/*
 * Global static totals for mass, water and an eaten count; Reset zeroes them.
 */
namespace Cinder {
    public static class Vitals {
        public static float Mass = 0f;
        public static float Water = 0f;
        public static int Eaten = 0;
        public static void Reset() { Mass = 0f; Water = 0f; Eaten = 0; }
    }
}
