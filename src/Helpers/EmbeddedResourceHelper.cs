using System.Drawing;

namespace Finch
{
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// The embedded image with the given manifest name, or null when there is none.
        /// </summary>
        public static Bitmap GetEmbeddedResource(string name)
        {
            var stream = typeof(EmbeddedResourceHelper).Assembly.GetManifestResourceStream(name);
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
