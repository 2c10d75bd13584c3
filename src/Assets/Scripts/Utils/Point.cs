public struct Point
{
    public int X;
    public int Y;
    public int ParentX;   // cell this one was reached from - FindPath walks back through it
    public int ParentY;

    public Point(int x, int y)
    {
        X = x;
        Y = y;
        ParentX = 0;
        ParentY = 0;
    }

    public Point(int x, int y, int parentX, int parentY)
    {
        X = x;
        Y = y;
        ParentX = parentX;
        ParentY = parentY;
    }
}
