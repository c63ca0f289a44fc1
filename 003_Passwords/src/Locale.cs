/*
 * Every Locale instance returns the same static AppResources object through rs.
 */
namespace Passwords {
    public class Locale {
        public Locale() { }
        private static AppResources resources = new AppResources();

        public AppResources rs {
            get { return resources; }
        }
    }
}
