/*
 * Hands out the indices 0 to 3 in rounds of four, reshuffling each round; a round's first value is
 * swapped away if it equals the previous result, so no index comes twice in a row.
 */
namespace YoungNeji {
public sealed class VictoryShuffleBag041 {
    readonly int[] bag = { 0, 1, 2, 3 };
    int cursor = 4, last = -1;
    public int Next(System.Func<int, int, int> randomRange) {
        if (cursor == bag.Length) {
            for (int i = bag.Length - 1; i > 0; i--) { int j = randomRange(0, i + 1); int t = bag[i]; bag[i] = bag[j]; bag[j] = t; }
            if (bag[0] == last) { int j = randomRange(1, bag.Length); int t = bag[0]; bag[0] = bag[j]; bag[j] = t; }
            cursor = 0;
        }
        return last = bag[cursor++];
    }
}
}
