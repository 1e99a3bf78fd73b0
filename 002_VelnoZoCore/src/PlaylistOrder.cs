/*
 * Works out where a dragged playlist entry lands and where the playing index moves; the newIndex
 * from TryMove is the index Move expects, since Move removes the item before inserting it.
 */
using System.Collections.Generic;

namespace VelnoZo.Core;

public static class PlaylistOrder
{
    public static bool TryMove(
        int count,
        int oldIndex,
        int insertIndex,
        int currentIndex,
        out int newIndex,
        out int newCurrent)
    {
        newIndex = oldIndex;
        newCurrent = currentIndex;
        if (count <= 1 || oldIndex < 0 || oldIndex >= count)
        {
            return false;
        }

        // insertIndex is a slot in the list before removal, so a slot after the item drops by one;
        // e.g. count 5, old 1, insert 4 gives destination 3, and a current index of 2 shifts to 1.
        var destination = insertIndex;
        if (destination > oldIndex)
        {
            destination--;
        }
        if (destination == count)
        {
            destination = count - 1;
        }
        if (destination < 0 || destination >= count || destination == oldIndex)
        {
            return false;
        }

        newIndex = destination;
        if (currentIndex == oldIndex)
        {
            newCurrent = destination;
        }
        else if (currentIndex > oldIndex && currentIndex <= destination)
        {
            newCurrent = currentIndex - 1;
        }
        else if (currentIndex < oldIndex && currentIndex >= destination)
        {
            newCurrent = currentIndex + 1;
        }
        else
        {
            newCurrent = currentIndex;
        }

        return true;
    }

    public static void Move<T>(IList<T> items, int oldIndex, int newIndex)
    {
        var item = items[oldIndex];
        items.RemoveAt(oldIndex);
        items.Insert(newIndex, item);
    }
}
