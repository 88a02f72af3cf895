/*
 * Counts every flush result except NotOwned as having reached the store.
 */
namespace GameCore;
public static class Flushes
{
	public static bool Landed(FlushResult result)
	{
		return result != FlushResult.NotOwned;
	}
}
