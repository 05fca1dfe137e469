/*
 * Plain mutable record with public string fields, no validation or behavior; unset fields stay
 * null.
 */

namespace TaltaNo
{
    internal sealed class UpdateManifest
    {
        public string Version;
        public string Url;
        public string Sha256;
        public string Notes;
    }
}
