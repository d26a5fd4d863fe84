using System.Drawing;

namespace IStateBar {
    /// <summary>A clickable region of the panel, in device pixels, and the id it answers to.</summary>
    internal class Hit {
        public string Id;
        public Rectangle Bounds;
    }
}
