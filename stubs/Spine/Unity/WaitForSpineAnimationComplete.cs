// Stand-in for Spine-Unity's WaitForSpineAnimationComplete: a yield instruction that waits until its track entry raises Complete (or End, if asked).
using System.Collections;

namespace Spine.Unity
{
    public class WaitForSpineAnimationComplete : IEnumerator
    {
        bool _done;

        public WaitForSpineAnimationComplete(TrackEntry trackEntry, bool includeEndEvent = false)
        {
            if (trackEntry == null)
            {
                _done = true;
                return;
            }
            trackEntry.Complete += _ => _done = true;
            if (includeEndEvent)
                trackEntry.End += _ => _done = true;
        }

        public object Current => null;

        public bool MoveNext() => !_done;

        /// <summary>
        /// This Reset leaves a finished wait finished, unlike Spine's, which clears it.
        /// </summary>
        public void Reset()
        {
        }
    }
}
