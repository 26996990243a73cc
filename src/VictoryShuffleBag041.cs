/*
 * Returns 0 to 3, each once per four calls, reshuffling by Fisher-Yates through the caller's
 * random function when the bag empties; cursor starts at 4, so the first call shuffles.
 */
using System;

namespace YoungNeji;

// Per-match shuffle bag: distinct cycle, no adjacent repeat across the refill boundary.
public sealed class VictoryShuffleBag041
{
    private readonly int[] bag = { 0, 1, 2, 3 };
    private int cursor = 4;
    private int last = -1;

    public int Next(Func<int, int, int> randomRange)
    {
        if (cursor == bag.Length)
        {
            for (var i = bag.Length - 1; i > 0; i--)
            {
                var j = randomRange(0, i + 1);
                var h = bag[i];
                bag[i] = bag[j];
                bag[j] = h;
            }
            // If the previous result, say 2, lands first, it swaps with a later slot so 2 never
            // repeats.
            if (bag[0] == last)
            {
                var j = randomRange(1, bag.Length);
                var h = bag[0];
                bag[0] = bag[j];
                bag[j] = h;
            }
            cursor = 0;
        }
        return last = bag[cursor++];
    }
}
