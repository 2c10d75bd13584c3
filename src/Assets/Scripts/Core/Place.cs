using UnityEngine;

public class Place
{
    public Player Owner;        // whose base this cell is, or null
    public Vector2 Position;    // world position of the cell

    public float RenderedAmount;        // appear animation: 1 - fully shown
    public float RenderSpeed;
    public float ZombieRenderedAmount;  // disappear animation after the owner died
    public int ZombieType;              // 1 - base, 2 - tail
    public int ZombieSkinId;

    // edges of the base, for shadows
    public bool IsBottom;
    public bool IsTop;
    public bool IsLeft;
    public bool IsRight;
}
