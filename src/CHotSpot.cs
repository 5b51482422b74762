/*
 * Names the four screen corners; each Form1 corner box carries one as its Tag.
 */
namespace Test
{
    public enum CHotSpot
    {
        TL,
        TR,
        BL,
        BR
    }
}
