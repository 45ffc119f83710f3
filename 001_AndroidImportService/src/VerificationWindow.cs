/*
 * Lists the frame numbers to check around a given frame: up to 'previous' earlier ones, then the
 * frame itself, then 'future' later ones.
 */
namespace AndroidImportService {
public class VerificationWindow
  {
    private readonly int previous;
    private readonly int future;

    public static readonly VerificationWindow RfcSpecifiedNetworkDelay = new VerificationWindow(previous: 1, future: 1);

    public VerificationWindow(int previous = 0, int future = 0)
    {
      this.previous = previous;
      this.future = future;
    }

    /// <summary>
    /// Example: previous 1, future 1, frame 10 yields 9, 10, 11. Frame 0 yields 0, 1, because a
    /// negative frame stops the backward loop.
    /// </summary>
    public System.Collections.Generic.IEnumerable<long> ValidationCandidates(long initialFrame)
    {
      for (var i = 1; i <= this.previous; ++i)
      {
        var frameToCheck = initialFrame - i;
        if (frameToCheck < 0)
          break;
        yield return frameToCheck;
      }

      yield return initialFrame;

      for (var i = 1; i <= this.future; ++i)
      {
        yield return initialFrame + i;
      }
    }
  }
}
