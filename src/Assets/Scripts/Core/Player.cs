using UnityEngine;

public class Player
{
    public int PlayerId;
    public int GroupId;     // bots of one group move in the same frame

    public bool IsLocal;
    public bool IsAlive;
    public bool IsVisibleToLocal;

    public string Name = string.Empty;
    public GameObject NameText;

    public Bot Bot;         // null for the local player

    public Material FaceMaterial;
    public Material ShadowMaterial;
    public int FaceId;
    public int FaceColorId;
    public int TrailColorId;

    public float Score;         // % of the map
    public int BlocksCaptured;

    public int Steps;           // length of the tail
    public int[,] Tail = new int[Settings.WorldSize, Settings.WorldSize];  // 0 - none, 1 - straight, else the corner angle
    public int[] TailX = new int[Settings.TailSizeMaxAnimated];
    public int[] TailY = new int[Settings.TailSizeMaxAnimated];
    public Point TailEntrance;  // first cell of the tail, next to the base

    public Point MapPosition;
    public Point PrevPosition;
    public Point PrevPrevPosition;
    public Point StartPosition;
    public Point BreakPosition;

    // bounding box of the base and the tail
    public Point BottomLeftEdge;
    public Point TopRightEdge;
    public bool BoundsValid;

    public Vector2 WorldPosition;
    public Vector2 LastWorldPosition;   // where the player was put on the grid last

    public Vector2 Direction = Vector2.up;
    public Vector2 NextDirection = Vector2.up;

    public Player()
    {
        LoseBounds();
    }

    public void Move(float dist)
    {
        WorldPosition += Direction * dist;
    }

    public void Put(Vector2 pos)
    {
        WorldPosition = pos;
        LastWorldPosition = pos;
    }

    public void UpdateEdges(int x, int y)
    {
        if (x < BottomLeftEdge.X) BottomLeftEdge.X = x;
        if (y < BottomLeftEdge.Y) BottomLeftEdge.Y = y;
        if (x > TopRightEdge.X) TopRightEdge.X = x;
        if (y > TopRightEdge.Y) TopRightEdge.Y = y;
    }

    public void LoseBounds()
    {
        BottomLeftEdge = new Point(Settings.WorldSize, Settings.WorldSize);
        TopRightEdge = new Point(-1, -1);
        BlocksCaptured = 0;
    }

    public void InvalidateBounds()
    {
        BoundsValid = false;
    }

    public void Reset()
    {
        Steps = 0;
        Score = 0;
        LoseBounds();

        Direction = NextDirection;  // the way the player was last steered, or the way avatar 8's animation flew

        if (Bot != null)
        {
            Bot.StepsBuilt = 0;
            Bot.StepsUsed = 0;
            Bot.IsAttacking = false;
            Bot.IsStealing = false;
            Bot.IsRunningAway = false;
        }
    }
}
