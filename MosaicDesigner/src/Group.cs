/*
 * Issues group numbers from a static counter that starts at 1, so INVALID (0) is never returned.
 */
namespace MosaicDesigner
{
  public class Group
  {
    public const int INVALID = 0;

    static int s_HighMark = 0;
    public static int HighMark
    {
      get { return s_HighMark; }
    }

    public static int Alloc()
    {
      return ++s_HighMark;
    }

    private Group()
    {
    }
  }
}
