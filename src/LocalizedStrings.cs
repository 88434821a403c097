/*
 * Exposes one shared AppResources instance through a static property, so every caller reads the
 * same string resources.
 */
using PhotoBeamer.L10n;

namespace PhotoBeamer {
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings {
        private static AppResources localizedResources = new AppResources();

        public LocalizedStrings() { }

        public static AppResources LocalizedResources {
            get {
                return localizedResources;
            }
        }
    }
}
