/*
 * Holds one screen spot a new user is guided to: its rectangle, text-direction flags, color, title
 * and detail; the constructor leaves Wide, Under and AimY at their defaults.
 */
using System.Drawing;

namespace DrateTra
{
    // Mot cho can ban cua nguoi moi.
    internal class GuideSpot
    {
        public Rectangle Area;            // toa do man hinh
        public bool Right, Wide, Under;   // huong chu dan
        public int AimY;
        public string Title, Detail;
        public Color Color;

        public GuideSpot(Rectangle area, bool right, Color color, string title, string detail)
        { Area = area; Right = right; Color = color; Title = title; Detail = detail; }
    }
}
