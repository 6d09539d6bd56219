/*
 * Edge flags use distinct bits, so several edges combine with bitwise OR.
 */
using System;

namespace DrateTra
{
    [Flags]
    internal enum Edges
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }
}
