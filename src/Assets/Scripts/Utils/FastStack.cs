/*
 * Growable array-backed stack of Point values that starts with 16384 slots; Push doubles the
 * capacity when full, and Clear resets the count while leaving old entries in the array.
 */
using UnityEngine;

public class FastStack
{
    Point[] stack;
    int i = 0;
    int n = 16384;

    public FastStack()
    {
        stack = new Point[n];
        i = 0;
    }

    public int Size()
    {
        return i;
    }

    public void Clear()
    {
        i = 0;
    }

    public void Push(Point item)
    {
        if (i == n)
        {
            int ns = n * 2;
            Point[] s = new Point[ns];
            for (int i = 0; i < n; i++)
                s[i] = stack[i];
            n = ns;
            stack = s;
            Debug.Log("stack resized to " + n);
        }
        stack[i++] = item;
    }

    public Point Pop()
    {
        // Popping an empty stack throws InvalidOperationException.
        if (i > 0)
            return stack[--i];
        else throw new System.InvalidOperationException();
    }
}
