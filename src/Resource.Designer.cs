namespace MireVel {
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
        // Ids as aapt assigns them from Platforms/Android/Resources.
        public class Color {
            public const int colorPrimary = 0x7f040000;
        }
        public class Drawable {
            public const int alien = 0x7f020000;
        }
    }
}
