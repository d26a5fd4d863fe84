/*
 * Holds a named accent colour pair, turning packed RGB integers into dark and light colours
 * through Palette.Hex.
 */
using System;
using System.Drawing;

namespace IStateBar
{
    internal class AccentPreset
    {
        public string Name;
        public Color Dark, Light;

        public AccentPreset(string name, int dark, int light)
        {
            Name = name;
            Dark = Palette.Hex(dark);
            Light = Palette.Hex(light);
        }
    }
}
