/*
 * Visits every index tuple of an array of any rank. ForEach makes an ArrayTraverse, passes its
 * Position array to the action, and then calls Step until Step reports that no index is left. The
 * same Position array is changed on each step, so an action that keeps it sees later indices.
 */
using System;

namespace ArrayExtensions;

public static class ArrayExtensions
{
    public static void ForEach(this Array array, Action<Array, int[]> action)
    {
        if (array.LongLength == 0) return;
        ArrayTraverse walker = new ArrayTraverse(array);
        do action(array, walker.Position);
        while (walker.Step());
    }
}
internal class ArrayTraverse
{
    public int[] Position;
    private int[] maxLengths;

    public ArrayTraverse(Array array)
    {
        maxLengths = new int[array.Rank];
        for (int i = 0; i < array.Rank; ++i)
        {
            maxLengths[i] = array.GetLength(i) - 1;
        }
        Position = new int[array.Rank];
    }

    /// <summary>
    /// Steps like an odometer with dimension 0 as the fastest digit. For a 2x3 array, [1,0] becomes
    /// [0,1], and [1,2] gives false.
    /// </summary>
    public bool Step()
    {
        for (int i = 0; i < Position.Length; ++i)
        {
            if (Position[i] < maxLengths[i])
            {
                Position[i]++;
                for (int j = 0; j < i; j++)
                {
                    Position[j] = 0;
                }
                return true;
            }
        }
        return false;
    }
}
